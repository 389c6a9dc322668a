/*
 * Holds one named setting as a string name and value pair.
 */
using System;

namespace RCM_WinSvc.Databases
{
    public class SystemSetting
    {
        public long Id { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
        public System.Guid RowId { get; set; }
    }
}
