/*
 * One scheduled job's row for a module GUID, naming the job and holding its first delay, repeat
 * period and an on/off switch.
 */
using System;

namespace RCM_WinSvc.Databases
{
    public class ModuleConfiguration
    {
        public long Id { get; set; }
        public string ModuleName { get; set; }
        public string ModuleGUID { get; set; }
        /// <summary>
        /// Both intervals are in milliseconds.
        /// </summary>
        public long StartInterval { get; set; }
        public long RepeatInterval { get; set; }
        public bool IsEnabled { get; set; }
    }
}
