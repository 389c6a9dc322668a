/*
 * Makes blocking HTTP calls through one shared HttpClient, and RestSharp calls for requests with
 * an optional bearer token. No method throws: failures are logged and become false, an empty
 * string or an empty response.
 */
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using RestSharp;
using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace RCM_WinSvc.Services
{
    /// <summary>
    /// HTTP calls to the central server and the local APIs. Each method logs and swallows its own
    /// exceptions.
    /// </summary>
    public class WebClientService
    {
        static string ServiceName = "WebClientService";
        /// <summary>
        /// Shared by all calls; the 30-second Timeout covers each request, and a timeout surfaces
        /// as an exception caught by each method's handler.
        /// </summary>
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static bool CanConnectToCentralServer(string url)
        {
            try
            {
                using (HttpResponseMessage response = Client.GetAsync(url).GetAwaiter().GetResult())
                {
                    // Only a 2xx status counts as reachable; any other status returns false
                    // without a log line.
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, "CanConnectToCentralServer", url + " | " + ex.Message, LogType.Warning);
                return false;
            }
        }

        public static string WebClientGetAPICall(string url)
        {
            try
            {
                // GetStringAsync throws on a non-success status, so an error reply also ends as an
                // empty string.
                return Client.GetStringAsync(url).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, "WebClientGetAPICall", url + " | " + ex.GetExceptionDetails(), LogType.Error);
                return string.Empty;
            }
        }

        public static string WebClientPostAPICall(string url, string body)
        {
            try
            {
                using (HttpResponseMessage response = Client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult())
                {
                    // EnsureSuccessStatusCode turns a non-2xx reply, such as 500, into an
                    // exception, so the body of an error reply is logged as a failure, not
                    // returned.
                    return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, "WebClientPostAPICall", url + " | " + ex.GetExceptionDetails(), LogType.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Saves the file at path; true only when the saved file's MD5 equals md5.
        /// </summary>
        public static bool WebClientDownloadFile(string url, string path, string md5)
        {
            try
            {
                // The whole file is held in memory and written before the check, so a download
                // with the wrong hash stays on disk while false is returned.
                File.WriteAllBytes(path, Client.GetByteArrayAsync(url).GetAwaiter().GetResult());
                // MD5Generator yields lowercase hex and the comparison is ordinal, so md5 must be
                // lowercase to match.
                return Utility.MD5Generator(path) == md5;
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, "WebClientDownloadFile", url + " | " + ex.GetExceptionDetails(), LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Never null: a failed call gives a response with no status code and no content.
        /// </summary>
        public static IRestResponse CallApi(string url, Method method, bool requiredAuthentication, string accessToken)
        {
            try
            {
                RestRequest request = new RestRequest(method);
                if (requiredAuthentication)
                {
                    request.AddHeader("Authorization", "Bearer " + accessToken);
                }
                // A new RestClient is made per call, and the request adds no resource path, so the
                // url is requested as given.
                return new RestClient(url).Execute(request);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, "CallApi", url + " | " + ex.GetExceptionDetails(), LogType.Error);
                return new RestResponse();
            }
        }
    }
}
