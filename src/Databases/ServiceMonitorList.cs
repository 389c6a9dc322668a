/*
 * Describes one monitored service or module: how to reach it, how to judge its replies, whether to
 * watch it, when to treat it as offline and where alerts go, along with its related module rows
 * and heartbeat log rows.
 */
using System;
using System.Collections.Generic;

namespace RCM_WinSvc.Databases
{
    public class ServiceMonitorList
    {
        /// <summary>
        /// Both collections start empty, so callers can add related rows at once without checking
        /// for null first.
        /// </summary>
        public ServiceMonitorList()
        {
            this.ModuleLists = new HashSet<ModuleList>();
            this.ServiceHeartBeatLogs = new HashSet<ServiceHeartBeatLog>();
        }

        public System.Guid ServiceId { get; set; }
        public System.Guid ModuleGUID { get; set; }
        public bool IsThirdPartySoftware { get; set; }
        public string Type { get; set; }
        public string ServiceName { get; set; }
        public string ServiceUrl { get; set; }
        /// <summary>
        /// This is a plain long rather than an enum, so any value from an enum type needs an
        /// explicit cast in either direction.
        /// </summary>
        public long ProjectType { get; set; }
        public long DownCount { get; set; }
        public string OnlineRespondValue { get; set; }
        public bool NeedMonitor { get; set; }
        public System.DateTime LastHeartBeat { get; set; }
        public string ErrorMessage { get; set; }
        public System.DateTime CreatedDateTime { get; set; }
        public System.DateTime UpdatedDateTIme { get; set; }
        public long ServiceOfflineThreshold { get; set; }
        public string SendMessageChannelDetails { get; set; }
        public bool IsUsingDefaultSendMessageChannelDetails { get; set; }
        public bool IsUsingRCMHBAPI { get; set; }
        public string JsonPathSyntax { get; set; }
        public bool RequiredAuthentication { get; set; }
        public string AccessToken { get; set; }

        public virtual ModuleIdentification ModuleIdentification { get; set; }
        /// <summary>
        /// Typed as ICollection, so a setter can replace the constructor's HashSet with any other
        /// collection type.
        /// </summary>
        public virtual ICollection<ModuleList> ModuleLists { get; set; }
        public virtual ICollection<ServiceHeartBeatLog> ServiceHeartBeatLogs { get; set; }
    }
}
