/*
 * Carries a chat room id and the message text to post.
 */
namespace RCM_WinSvc.ViewModels
{
    public class RocketChatMessagePayloadViewModel
    {
        public string roomId { get; set; }
        public string MessageToBeSend { get; set; }
    }
}
