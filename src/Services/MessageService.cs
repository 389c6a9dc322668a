/*
 * Sends notifications by two routes. The first is an offline message passed to a central server as
 * query parameters of an HTTP POST. The second sends Telegram messages directly through the
 * Telegram.Bot client. SendTelegramMessageToMultipleChat parses a JSON list of bot token and chat
 * id pairs and hands each pair to TelegramSendMessage. Every method catches its own exceptions and
 * logs them through ServiceLogger, so failures show up only in the log or, for the offline
 * message, in the returned list.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Enums;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using RCM_WinSvc.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Telegram.Bot;

namespace RCM_WinSvc.Services
{
    public class MessageService
    {
        private static string ServiceName = "MessageService";
        #region Message Logic 
        /// <summary>
        /// Send an offline message through the central server
        /// </summary>
        /// <param name="IsUsingDefault">Use the default channel details</param>
        /// <param name="ChannelContentString">Channel details</param>
        /// <param name="Content">Message content</param>
        /// <param name="ServerName">Server name</param>
        /// <returns></returns>
        public static List<string> ProcessSendOfflineMessage(bool IsUsingDefault, string ChannelContentString, string Content, string ServerName)
        {
            string MethodName = "ServiceMonitoring";
            // Receives the server's response text on success, or the serialized exception when a
            // step throws, so callers read the outcome from this list rather than from an
            // exception.
            List<string> responsestring = new List<string>();
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "IsUsingDefault = " + IsUsingDefault.ToString(), Priority.normal);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Message Content = " + Content, Priority.normal);
                // When IsUsingDefault is true, the ChannelContentString passed in is discarded and
                // replaced by the configured default channel details.
                if (IsUsingDefault)
                {
                    ChannelContentString = SystemSettingsService.GetDefaultSendMessageChannelDetails();
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ChannelContentString = " + ChannelContentString, Priority.normal);
                // Every value travels in the query string and is escaped with
                // Uri.EscapeDataString, so spaces, ampersands and JSON punctuation stay inside
                // their own parameter; for example ServerName "Srv A" is sent as Srv%20A. The POST
                // body is empty, and "api/..." is appended straight to the central server URL, so
                // that URL must end with a slash.
                string SendMessageURL = SystemSettingsService.GetCentralServerUrl() + "api/action/sendMessage?MessageType=" + ((int)MessageTypeEnum.OfflineMessage).ToString() + "&ChannelDetails=" + Uri.EscapeDataString(ChannelContentString) + "&Message=" + Uri.EscapeDataString(Content) + "&ServerName=" + Uri.EscapeDataString(ServerName);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "SendMessageURL = " + SendMessageURL, Priority.normal);
                string Result = WebClientService.WebClientPostAPICall(SendMessageURL,"");
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Send Message Response = " + Result, Priority.normal);
                responsestring.Add(Result);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                responsestring.Add(Utility.ConvertModelToString(ex, false));
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high);
            }
            return responsestring;
        }
        /// <summary>
        /// Process the data for Telegram Api
        /// </summary>
        /// <param name="botToken">botToken</param>
        /// <param name="ChatId">ChatId</param>
        /// <param name="Content">Content</param>
        /// <returns></returns>
        public static async Task TelegramSendMessage(string botToken, string ChatId, string Content)
        {
            string MethodName = "TelegramSendMessage";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ChatId = " + ChatId, Priority.normal);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Message Content = " + Content, Priority.normal);
                // These ServicePointManager settings are process-wide, so they apply to every
                // later HTTP connection in the service, not only this Telegram call; they are set
                // before the client is created so its first connection already uses them.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var bot = new TelegramBotClient(botToken);
                // Awaited inside the try, so network or API errors from Telegram are caught below
                // and only logged; the returned Task completes normally either way, and a new
                // client per call lets each chat use its own bot token.
                await bot.SendMessage(chatId: ChatId, text: Content);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high);
            }
        }
        /// <summary>
        /// Send Telegram Message to multiple chat
        /// </summary>
        /// <param name="ChannelDetails">ChannelDetails</param>
        /// <param name="Content">Content</param>
        public static void SendTelegramMessageToMultipleChat(string ChannelDetails, string Content)
        {
            string MethodName = "SendTelegramMessageToMultipleChat";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                // ChannelDetails must be a JSON array of objects carrying TelegramBotToken and
                // TelegramChatId. If the text is null, empty or the JSON literal null,
                // TelegramList is null: the count logs 0, then the ForEach call throws and the
                // outer catch logs it.
                List<SendTelegramMessageVM> TelegramList = JsonConvert.DeserializeObject<List<SendTelegramMessageVM>>(ChannelDetails);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "TelegramList Count = " + (TelegramList == null ? 0 : TelegramList.Count).ToString(), Priority.normal);
                TelegramList.ForEach(x =>
                {
                    // The returned Task is not awaited, so each send starts and the loop moves on;
                    // sends to all chats may run at the same time, and "Completed" can be logged
                    // before any of them finish. Their errors are logged inside
                    // TelegramSendMessage and never reach this method.
                    TelegramSendMessage(x.TelegramBotToken, x.TelegramChatId, Content);
                });
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high);
            }
        }
        #endregion
    }
}
