/*
 * Actions or outcomes when updating the module list, numbered from zero.
 */
namespace RCM_WinSvc.Enums
{
    public enum UpdateModuleListAction
    {
        UpdateFlag,
        Install,
        PortNotAvailable,
        xDuplicatable,
        UpdateRevisionOnly
    }
}
