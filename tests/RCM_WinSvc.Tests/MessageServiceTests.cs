/*
 * Tests MessageService's offline message, which goes to the send-message API of the configured
 * server and is checked in calls.log. Also tests its Telegram fan-out, which is observed through a
 * local HTTP proxy rather than a real network.
 */
using RCM_WinSvc.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RCM_WinSvc.Tests
{
    public class MessageServiceTests
    {
        [DbFact]
        public void ProcessSendOfflineMessageSendsTheOfflineMessageWithTheDefaultChannel()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The logged call carries DefaultSendMessageChannelDetails ("default-channel")
                // rather than the second argument, and shows the message and server name with &
                // and # unescaped.
                List<string> result = MessageService.ProcessSendOfflineMessage(true, "ignored", "Pumps 2 & 3 are offline", "Plant #1");

                Assert.Equal(new List<string> { "true" }, result);
                Assert.Single(env.Calls("POST /api/action/sendMessage?MessageType=0&ChannelDetails=default-channel&Message=Pumps 2 & 3 are offline&ServerName=Plant #1"));
            }
        }

        [Fact]
        public void SendTelegramMessageToMultipleChatConnectsToTelegramOncePerChat()
        {
            // Port 0 lets the OS pick a free port. The accept loop records each connection's first
            // line and answers 502, so each Telegram request fails fast but still leaves one
            // CONNECT line per chat.
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            List<string> requests = new List<string>();
            Task.Run(() =>
            {
                while (true)
                {
                    using (TcpClient client = proxy.AcceptTcpClient())
                    {
                        lock (requests) { requests.Add(new StreamReader(client.GetStream()).ReadLine()); }
                        client.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"));
                    }
                }
            });
            // HttpClient.DefaultProxy is process-wide, so the original value is restored in
            // finally even if the send throws.
            IWebProxy original = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)proxy.LocalEndpoint).Port}");
            try
            {
                MessageService.SendTelegramMessageToMultipleChat("[{'TelegramBotToken':'123456:TOKEN','TelegramChatId':'1'},{'TelegramBotToken':'123456:TOKEN','TelegramChatId':'2'}]", "Worker down");
                // Sends may finish after the call returns, so the test polls up to 50 × 200 ms for
                // two requests, then waits another 500 ms so that any extra request would also be
                // counted.
                for (int wait = 0; wait < 50 && requests.Count < 2; wait++)
                {
                    Thread.Sleep(200);
                }
                Thread.Sleep(500);
            }
            finally
            {
                HttpClient.DefaultProxy = original;
                proxy.Stop();
            }
            lock (requests)
            {
                // The joined request lines serve as the failure message, showing what did arrive
                // when the count is wrong.
                Assert.True(2 == requests.Count, string.Join("|", requests));
                Assert.All(requests, r => Assert.StartsWith("CONNECT api.telegram.org:443", r));
            }
        }
    }
}
