/*
 * Kinds of pending update; NotSet, value zero, is the default.
 */
namespace RCM_WinSvc.Enums
{
    public enum UpdateFlagType
    {
        NotSet,
        SyncServiceMonitorList,
        RegisterServiceMonitorList
    }
}
