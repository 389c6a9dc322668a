/*
 * A message type number paired with any serializable message object.
 */
namespace RCM_WinSvc.ViewModels
{
    public class SendMessageRequest
    {
        public int MessageType { get; set; }
        public object MessageObject { get; set; }
    }
}
