/*
 * Carries a chat id and the text of one message.
 */
namespace RCM_WinSvc.ViewModels
{
    public class TelegramMessagePayloadViewModel
    {
        public string TelegramChatID { get; set; }
        public string Message { get; set; }
    }
}
