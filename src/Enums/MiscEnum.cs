/*
 * Holds a single miscellaneous key, so its only value is zero.
 */
namespace RCM_WinSvc.Enums
{
    public enum MiscEnum
    {
        MULastBackOnline
    }
}
