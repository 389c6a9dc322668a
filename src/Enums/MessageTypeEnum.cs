/*
 * Kinds of notification message: offline, update succeeded, update stuck.
 */
namespace RCM_WinSvc.Enums
{
    public enum MessageTypeEnum
    {
        OfflineMessage,
        UpdateSuccessMessage,
        UpdateStuckMessage
    }
}
