/*
 * One named string setting row, keyed by a Guid RowId.
 */
using System;

namespace RCM_WinSvc.Databases
{
    public class Misc
    {
        public System.Guid RowId { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
    }
}
