/*
 * Lists the known modules by name; values are default zero-based integers in declaration order.
 */
namespace RCM_WinSvc.Enums
{
    public enum IxroLinModuleEnum
    {
        ModuleUpdater,
        FileServer,
        HouseCleaning,
        IxroLinControlPanel,
        Superbug,
        Scheduler,
        Pulsar,
        RCMWinSvc,
        DataManagerAPI,
        ServiceBoard
    }
}
