/*
 * Message delivery channels; NoSet is zero, the value when unset.
 */
namespace RCM_WinSvc.Enums
{
    public enum SendMessageChannelType
    {
        NoSet,
        Telegram,
        Email
    }
}
