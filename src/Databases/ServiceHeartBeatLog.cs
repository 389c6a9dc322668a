/*
 * Holds one heartbeat record for a monitored service, tied to its ServiceMonitorList row through
 * ServiceMonitorId and the virtual navigation property below.
 */
using System;

namespace RCM_WinSvc.Databases
{
    public class ServiceHeartBeatLog
    {
        public System.Guid RowId { get; set; }
        public System.Guid ServiceMonitorId { get; set; }
        public string ServiceName { get; set; }
        public System.DateTime LastHeartBeat { get; set; }
        public System.DateTime CreatedDateTime { get; set; }
        public bool CanConnectToCentralServer { get; set; }
        public bool IsUpdatedToCentralServer { get; set; }

        public virtual ServiceMonitorList ServiceMonitorList { get; set; }
    }
}
