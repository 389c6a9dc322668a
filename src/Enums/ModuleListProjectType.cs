/*
 * Project kinds numbered one to four, so zero matches no member.
 */
namespace RCM_WinSvc.Enums
{
    public enum ModuleListProjectType
    {
        Website = 1,
        WinSvc  = 2,
        Python  = 3,
        Others  = 4
    }
}
