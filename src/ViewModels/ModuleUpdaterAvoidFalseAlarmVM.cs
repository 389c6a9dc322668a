/*
 * A monitored service's down count and just-online flag, by service id and module GUID.
 */
namespace RCM_WinSvc.ViewModels
{
    public class ModuleUpdaterAvoidFalseAlarmVM
    {
        public System.Guid? ServiceId { get; set; }
        public string ModuleGUID { get; set; }
        public long DownCount { get; set; }
        public bool JustOnline { get; set; }
    }
}
