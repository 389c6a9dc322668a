/*
 * A module on the server given by ModuleGUID, with its installed flag, current revision and
 * optional service monitor id.
 */
using System;

namespace RCM_WinSvc.Databases
{
    public class ModuleList
    {
        public long Id { get; set; }
        public string ModuleGUID { get; set; }
        public string ModuleId { get; set; }
        public System.Guid? ServiceMonitorId { get; set; }
        public long CurrentRevision { get; set; }
        public bool IsInstalled { get; set; }
    }
}
