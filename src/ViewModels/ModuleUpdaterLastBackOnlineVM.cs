/*
 * Pairs a service id and module GUID with when it last came back online.
 */
namespace RCM_WinSvc.ViewModels
{
    public class ModuleUpdaterLastBackOnlineVM
    {
        public System.Guid ServiceId { get; set; }
        public string ModuleGuid { get; set; }
        public System.DateTime LastBackOnlineDateTime { get; set; }
    }
}
