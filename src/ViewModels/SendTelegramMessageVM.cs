/*
 * Holds a bot token and chat id for sending messages.
 */
namespace RCM_WinSvc.ViewModels
{
    public class SendTelegramMessageVM
    {
        public string TelegramBotToken { get; set; }
        public string TelegramChatId { get; set; }
    }
}
