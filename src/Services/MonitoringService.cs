/*
 * Checks the health of monitored services and of the central server listener, and posts alerts to
 * the data manager's /Message/sendMessage endpoint, each alert twice: as message type 1 with a
 * room payload and as type 5 with a Telegram payload. ServiceMonitoring loads the monitor rows and
 * pings website-type services. It judges each service online or offline from its heartbeat age or
 * ping result, and keeps a per-service DownCount so an alert goes out only on the first offline
 * pass and on recovery. Monitors using the heartbeat API are held back while the module updater on
 * their module is down or came back within 15 minutes. CheckServerListenerOfflineStatus keeps its
 * own in-process counter, RegisterServerListener makes sure the listener has a monitor row and
 * config entry, and EvaluateModuleStatus reads one value from a JSON payload by JSON path.
 */
using Newtonsoft.Json.Linq;
using RCM_WinSvc.Databases;
using RCM_WinSvc.Enums;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using RCM_WinSvc.ViewModels;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace RCM_WinSvc.Services
{
    /// <summary>
    /// Has only static members, so nothing here is tied to an instance; the one value kept between
    /// calls is DownCount, which only the listener check uses.
    /// </summary>
    public class MonitoringService
    {
        /// <summary>
        /// Tag passed as the first argument of every log entry written by these methods.
        /// </summary>
        static string ServiceName = "MonitoringService";
        /// <summary>
        /// Consecutive failed listener checks, counted by CheckServerListenerOfflineStatus. Being
        /// static, it lives as long as the process, starts at 0 after each restart and is never
        /// stored in the database; it is separate from the per-row DownCount that ServiceMonitoring
        /// persists.
        /// </summary>
        static int DownCount = 0;
        /// <summary>
        /// Runs one monitoring pass over every monitor row. timerRepeatInterval only feeds the
        /// interval text in offline alerts. Heartbeats for websites are saved as each ping
        /// succeeds, but DownCount values are written only in the final save, so an exception that
        /// reaches the outer catch mid-pass keeps the heartbeats and drops the in-memory counts.
        /// </summary>
        public static void ServiceMonitoring(long timerRepeatInterval)
        {
            string MethodName = "ServiceMonitoring";
            try
            {
                // Read once per pass; every alert below posts to this base URL plus
                // "/Message/sendMessage".
                string DataManagerUrl = SystemSettingsService.GetDataManagerUrl();

                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);

                // Excluded from the monitor query below, so the running service never judges its
                // own row.
                Guid ThisServiceId = Utility.GetThisServiceId();
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ThisServiceId = " + ThisServiceId.ToString(), LogType.Info);

                List<ServiceMonitorList> serviceMonitorLists = new List<ServiceMonitorList>();

                // Module id used to pick the module updater rows out of ModuleLists.
                string ModuleUpdaterGUID = Utility.GetIxroLinModuleGUID((int)IxroLinModuleEnum.ModuleUpdater);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ModuleUpdaterGUID = " + ModuleUpdaterGUID, LogType.Info);

                // One entry per module updater row, holding the updater's service monitor id and
                // the module it runs on. DownCount and JustOnline start at 0 and false on every
                // pass and change only when that updater's own monitor goes through the online or
                // offline branch; heartbeat-API monitors on the same module read them to decide
                // whether to alert.
                List<ModuleUpdaterAvoidFalseAlarmVM> moduleUpdaterAvoidFalseAlarmList = new List<ModuleUpdaterAvoidFalseAlarmVM>();
                using (IxroLinModuleEntities _db = new IxroLinModuleEntities())
                {
                    // Only rows flagged NeedMonitor are checked in this pass, and only these rows
                    // get their DownCount written back at the end.
                    serviceMonitorLists = _db.ServiceMonitorLists.Where(w => w.NeedMonitor && w.ServiceId != ThisServiceId).ToList();
                    // ModuleGUID stays a string here and is parsed with new Guid at each
                    // comparison below; a value that does not parse throws, the exception leaves
                    // the ForEach, and the outer catch ends the pass before the final save.
                    moduleUpdaterAvoidFalseAlarmList = _db.ModuleLists.Where(w => w.ModuleId == ModuleUpdaterGUID).Select(s => new ModuleUpdaterAvoidFalseAlarmVM
                    {
                        ServiceId = s.ServiceMonitorId,
                        ModuleGUID = s.ModuleGUID,
                        DownCount = 0,
                        JustOnline = false
                    }).ToList();
                }
                // false sorts before true, so monitors not using the heartbeat API run first, and
                // their updates to the updater entries and to MULastBackOnlineList are already in
                // place when heartbeat-API monitors read them. OrderBy is stable, so the query
                // order is kept within each group.
                serviceMonitorLists = serviceMonitorLists.OrderBy(o => o.IsUsingRCMHBAPI).ToList();
                ServiceLogger.WriteToFile(ServiceName, MethodName, "serviceMonitorLists = " + Utility.ConvertModelToString(serviceMonitorLists, false), LogType.Info);

                string ServerName = Utility.GetServerIdentification("ServerName");
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ServerName = " + ServerName, LogType.Info);

                // Last back-online time per updater service. It is changed in memory during the
                // pass and written to a Misc row at the end, so the 15-minute window below carries
                // over between passes.
                List<ModuleUpdaterLastBackOnlineVM> MULastBackOnlineList = MiscellaneousService.GetModuleUpdaterLastBackOnline();
                ServiceLogger.WriteToFile(ServiceName, MethodName, "MULastBackOnlineList = " + Utility.ConvertModelToString(MULastBackOnlineList, false), LogType.Info);

                // Milliseconds; used for any row whose ServiceOfflineThreshold is 0.
                long DefaultServiceOfflineThreshold = 1800000; //30 mins

                // x comes from a context that is already disposed, so changes to it stay in
                // memory. Apart from the website heartbeat write inside the ping loop, only
                // x.DownCount reaches the database, through the final save.
                serviceMonitorLists.ForEach(x =>
                {
                    // Set only when a website ping succeeded and its heartbeat was saved;
                    // non-website monitors leave it false and are judged by heartbeat age instead.
                    bool updated = false;
                    if (x.ProjectType == (long)ModuleListProjectType.Website)
                    {
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "Websites", LogType.Info);

                        IRestResponse apiResponse = null;
                        int retryCount = 0;

                        // Up to five attempts with a 2.5 s wait before each retry, so a site that
                        // never answers costs about 10 s of sleep in this pass; the loop stops at
                        // the first saved success.
                        do
                        {
                            if (retryCount > 0)
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, string.Format("Retrying to ping {0} (count: {1})", x.ServiceUrl, retryCount), LogType.Info);

                                Thread.Sleep(2500);
                            }

                            try
                            {
                                apiResponse = WebClientService.CallApi(x.ServiceUrl, Method.GET, x.RequiredAuthentication, x.AccessToken);
                                // With an OnlineRespondValue, the body must equal it exactly when
                                // JsonPathSyntax is empty, or the JSON path result must equal it;
                                // without one, any 200 status counts. Example: OnlineRespondValue
                                // "OK", no path and body "OK " fails because of the trailing
                                // space, so that attempt counts as a miss.
                                bool responseIsCorrect = (!string.IsNullOrEmpty(x.OnlineRespondValue) && (string.IsNullOrEmpty(x.JsonPathSyntax) ? (apiResponse.Content == x.OnlineRespondValue) : EvaluateModuleStatus(x.JsonPathSyntax, apiResponse.Content, x.ServiceName, x.OnlineRespondValue))) || (string.IsNullOrEmpty(x.OnlineRespondValue) && apiResponse.StatusCode == HttpStatusCode.OK);

                                if (responseIsCorrect)
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, "Save HeartBeat to websites and heartbeatlog table", LogType.Info);
                                    // The in-memory value feeds the heartbeat-age log and the
                                    // "Last successful ping" text for this monitor.
                                    x.LastHeartBeat = DateTime.UtcNow;
                                    
                                    using (IxroLinModuleEntities _db = new IxroLinModuleEntities())
                                    {
                                        updated = true;

                                        string MUGUID = Utility.ThisServerModuleGUID();
                                        // Read again in this context so the change is tracked; if
                                        // the row is gone, the next line throws and the catch
                                        // below counts it as a failed attempt.
                                        ServiceMonitorList serviceMonitor = _db.ServiceMonitorLists.Where(w => w.ServiceId == x.ServiceId).FirstOrDefault();
                                        serviceMonitor.LastHeartBeat = DateTime.UtcNow;
                                        serviceMonitor.UpdatedDateTIme = DateTime.UtcNow;
                                        _db.Entry(serviceMonitor).State = System.Data.Entity.EntityState.Modified;

                                        // Each successful ping adds one log row, with both
                                        // central-server flags starting false.
                                        ServiceHeartBeatLog serviceHeartBeatLog = new ServiceHeartBeatLog();
                                        serviceHeartBeatLog.RowId = Guid.NewGuid();
                                        serviceHeartBeatLog.ServiceMonitorId = x.ServiceId;
                                        serviceHeartBeatLog.ServiceName = x.ServiceName;
                                        serviceHeartBeatLog.LastHeartBeat = serviceMonitor.LastHeartBeat;
                                        serviceHeartBeatLog.CreatedDateTime = DateTime.UtcNow;
                                        serviceHeartBeatLog.CanConnectToCentralServer = false;
                                        serviceHeartBeatLog.IsUpdatedToCentralServer = false;
                                        _db.ServiceHeartBeatLogs.Add(serviceHeartBeatLog);

                                        ServiceLogger.WriteToFile(ServiceName, MethodName, "Before Save to DB", LogType.Info);
                                        // A single SaveChanges commits the heartbeat update and
                                        // the log row together.
                                        _db.SaveChanges();
                                        ServiceLogger.WriteToFile(ServiceName, MethodName, "Save to DB", LogType.Info);
                                    }
                                }

                                // Also counted on success, but updated being true ends the loop
                                // there.
                                retryCount++;
                            }
                            catch (Exception ex)
                            {
                                // Ping, parse and save errors alike are logged as warnings and
                                // count as one of the five attempts.
                                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Warning);
                                retryCount++;
                            }
                        }
                        while (retryCount < 5 && !updated);
                    }

                    // Example: 0 becomes 1800000 ms (30 min). Only applied in memory; the final
                    // save copies DownCount alone, so the row keeps 0.
                    x.ServiceOfflineThreshold = (x.ServiceOfflineThreshold == 0 ? DefaultServiceOfflineThreshold : x.ServiceOfflineThreshold);

                    // For a website whose pings all failed, this is the age of the heartbeat last
                    // saved on an earlier pass.
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "Different of Date Time Now and Last Heartbeat = " + (DateTime.UtcNow - x.LastHeartBeat).TotalMilliseconds.ToString(), LogType.Info);

                    string ThisServerAddress = "";

                    //Get current Server address
                    using (IxroLinModuleEntities _db = new IxroLinModuleEntities())
                    {
                        // Null when no identification row matches; string.Format prints null as
                        // empty, so the messages then show "()".
                        ThisServerAddress = _db.ModuleIdentifications.Where(w => w.GUID == x.ModuleGUID).Select(s => s.ServerAddress).FirstOrDefault();
                    }

                    ServiceLogger.WriteToFile(ServiceName, MethodName, "ThisServerAddress = " + ThisServerAddress, LogType.Info);

                    // Online means a non-website heartbeat no older than its threshold (exactly
                    // equal counts), or a website that answered after being counted down. Example
                    // with 1800000 ms: age 1799999 is online, 1800001 is offline. A website that
                    // answered with DownCount 0 matches neither branch, so it is left alone and
                    // stays at 0.
                    if ((x.ProjectType != (long)ModuleListProjectType.Website && (DateTime.UtcNow - x.LastHeartBeat).TotalMilliseconds <= x.ServiceOfflineThreshold) || (x.ProjectType == (long)ModuleListProjectType.Website && x.DownCount > 0 && updated))
                    {
                        //is back online - revert back DownCount to 0
                        bool CanSendMessage = false;
                        moduleUpdaterAvoidFalseAlarmList.ForEach(y =>
                        {
                            // This monitor is a module updater itself. Its entry is cleared and
                            // marked as handled, and its back-online time is refreshed on every
                            // pass in which it is seen online, not only on the pass it recovers.
                            if (y.ServiceId == x.ServiceId)
                            {
                                y.DownCount = 0;
                                y.JustOnline = true;
                                MULastBackOnlineList.ForEach(z =>
                                {
                                    if (z.ServiceId == y.ServiceId)
                                    {
                                        // Records the back-online time that the offline branch
                                        // compares against its 15-minute window.
                                        z.LastBackOnlineDateTime = DateTime.UtcNow;
                                    }
                                });
                            }
                            // x is a heartbeat-API monitor on the same module as updater y. Both
                            // branches set JustOnline to true for y's own monitor, so this permits
                            // an alert only while y's own monitor has not yet gone through either
                            // branch in this pass.
                            if (x.IsUsingRCMHBAPI && x.ModuleGUID == new Guid(y.ModuleGUID) && x.ServiceId != y.ServiceId)
                            {
                                if (y.DownCount == 0 && !y.JustOnline)
                                {
                                    CanSendMessage = true;
                                }
                            }
                        });
                        // Logged for every monitor in this branch, whether or not a message
                        // follows.
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "CanSendMessage = " + CanSendMessage.ToString(), LogType.Info);
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "IsUsingRCMHBAPI = " + x.IsUsingRCMHBAPI.ToString(), LogType.Info);

                        // Non-short-circuit OR, so both sides are evaluated. Services without the
                        // heartbeat API always get through; heartbeat-API services need
                        // CanSendMessage.
                        if (!x.IsUsingRCMHBAPI | CanSendMessage)
                        {
                            // Default text, only logged. Example: ServerName "S1", service "Svc",
                            // address "Host" gives "S1 Server Svc (Host) is running normally."
                            string message = string.Format("{2} Server {0} ({1}) is running normally.", x.ServiceName, ThisServerAddress, ServerName);
                            // Only a monitor that had been counted down gets the back-online
                            // alert, and the reset here is what lets the offline alert fire again
                            // at its next outage. A heartbeat-API monitor that is held back keeps
                            // its count.
                            if (x.DownCount > 0)
                            {
                                x.DownCount = 0;

                                message = string.Format("{2} Server {0} ({1}) is back online.", x.ServiceName, ThisServerAddress, ServerName);

                                // The same text goes out as message type 1 with this room payload
                                // and then as type 5 with the Telegram payload, both to the same
                                // endpoint.
                                RocketChatMessagePayloadViewModel rocketChatPayload = new RocketChatMessagePayloadViewModel
                                {
                                    roomId = "YOUR_ROCKETCHAT_ROOM_ID",
                                    MessageToBeSend = message
                                };
                                SendMessageRequest sendMessageRequest = new SendMessageRequest
                                {
                                    MessageType = 1,
                                    MessageObject = rocketChatPayload
                                };
                                WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", sendMessageRequest.Serialize());

                                TelegramMessagePayloadViewModel telegramPayload = new TelegramMessagePayloadViewModel
                                {
                                    TelegramChatID = "YOUR_TELEGRAM_CHAT_ID",
                                    Message = message
                                };
                                sendMessageRequest = new SendMessageRequest
                                {
                                    MessageType = 5, //to Telegram
                                    MessageObject = telegramPayload
                                };
                                WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", Utility.Serialize(sendMessageRequest));
                            }

                            // Written whether it is the plain running text or the back-online text
                            // that was posted.
                            ServiceLogger.WriteToFile(ServiceName, MethodName, message, LogType.Info);
                        }
                        else
                        {
                            // Reached only by heartbeat-API monitors whose updater entry did not
                            // permit an alert.
                            ServiceLogger.WriteToFile(ServiceName, MethodName, "Cannot Send Message", LogType.Info);
                        }
                    }
                    else if ((x.ProjectType != (long)ModuleListProjectType.Website && (DateTime.UtcNow - x.LastHeartBeat).TotalMilliseconds > x.ServiceOfflineThreshold) || (x.ProjectType == (long)ModuleListProjectType.Website && x.DownCount >= 0 && !updated))
                    {
                        // Offline means a non-website heartbeat older than its threshold, or a
                        // website with no successful ping this pass; DownCount >= 0 holds for any
                        // non-negative count.
                        bool CanSendMessage = false;
                        moduleUpdaterAvoidFalseAlarmList.ForEach(y =>
                        {
                            // Updater's own monitor: its entry takes the count this pass reaches,
                            // so heartbeat-API monitors on its module processed later see it as
                            // down and are held back.
                            if (y.ServiceId == x.ServiceId)
                            {
                                y.DownCount = x.DownCount + 1; 
                                y.JustOnline = true;
                            }
                            // x is a heartbeat-API monitor on updater y's module; its count can
                            // only rise inside this check.
                            if (x.IsUsingRCMHBAPI && x.ModuleGUID == new Guid(y.ModuleGUID) && x.ServiceId != y.ServiceId)
                            {
                                MULastBackOnlineList.ForEach(z =>
                                {
                                    // Counted as a real outage only when updater y is up
                                    // (DownCount 0) and the back-online record for x's module is
                                    // more than 900000 ms (15 min) old. Example: service offline
                                    // 10 minutes after the updater came back gives 600000 ms, no
                                    // count and no alert; 20 minutes after gives 1200000 ms and is
                                    // counted. Each matching record adds one, so two matches in
                                    // one pass add 2.
                                    if (y.DownCount == 0 && new Guid(z.ModuleGuid) == x.ModuleGUID && (DateTime.UtcNow - z.LastBackOnlineDateTime).TotalMilliseconds > 900000)
                                    {
                                        x.DownCount++;
                                        CanSendMessage = true;
                                    }
                                });
                            }
                        });
                        // Monitors not using the heartbeat API add one on every offline pass
                        // without any updater check.
                        if (!x.IsUsingRCMHBAPI)
                        {
                            x.DownCount++;
                        }
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "CanSendMessage = " + CanSendMessage.ToString(), LogType.Info);
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "IsUsingRCMHBAPI = " + x.IsUsingRCMHBAPI.ToString(), LogType.Info);

                        // Alerts only when this pass made the count exactly 1: over three offline
                        // passes the count goes 1, 2, 3 and only the first alerts. A held-back
                        // heartbeat-API monitor stays at 0 and can still alert on a later pass
                        // once its window has passed.
                        if ((!x.IsUsingRCMHBAPI | CanSendMessage) && x.DownCount == 1)
                        {
                            // Each "||" becomes a line break below. So "A ||B" becomes "A",
                            // newline, "B", and "|| ||" makes a blank separator line.
                            string message = string.Format("{3} Server {0} ({1}) is currently offline. ||The current offline count is {2}.|| ||", x.ServiceName, ThisServerAddress, x.DownCount, ServerName);
                            // Website alerts leave out the offline threshold, since websites are
                            // judged by ping result and not heartbeat age. LastHeartBeat is UTC,
                            // so the printed time is UTC.
                            string lastSuccessfulPingMsg = x.ProjectType == (long)ModuleListProjectType.Website ?
                                          string.Format("Last successful ping was: {0} ||The interval to check Service Monitor status is {1}. ",
                                          x.LastHeartBeat.ToString("yyyy-MM-dd HH:mm"), Utility.HumanReadableTimespan(timerRepeatInterval))
                                          : string.Format("Last successful ping was: {0} ||The interval to check Service Monitor status is {1}. ||The Offline Threshold for this service is {2}.",
                                          x.LastHeartBeat.ToString("yyyy-MM-dd HH:mm"), Utility.HumanReadableTimespan(timerRepeatInterval), Utility.HumanReadableTimespan(x.ServiceOfflineThreshold));

                            message += lastSuccessfulPingMsg;

                            // Applied after the suffix is appended so the separators in both parts
                            // become line breaks.
                            message = message.Replace("||", System.Environment.NewLine);

                            // Sent to both channels in the same order as the back-online alert.
                            RocketChatMessagePayloadViewModel rocketChatPayload = new RocketChatMessagePayloadViewModel
                            {
                                roomId = "YOUR_ROCKETCHAT_ROOM_ID",
                                MessageToBeSend = message
                            };
                            SendMessageRequest sendMessageRequest = new SendMessageRequest
                            {
                                MessageType = 1,
                                MessageObject = rocketChatPayload
                            };
                            WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", sendMessageRequest.Serialize());

                            TelegramMessagePayloadViewModel telegramPayload = new TelegramMessagePayloadViewModel
                            {
                                TelegramChatID = "YOUR_TELEGRAM_CHAT_ID",
                                Message = message
                            };
                            sendMessageRequest = new SendMessageRequest
                            {
                                MessageType = 5, //to Telegram
                                MessageObject = telegramPayload
                            };
                            WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", Utility.Serialize(sendMessageRequest));

                            // Logged after both posts have been made.
                            ServiceLogger.WriteToFile(ServiceName, MethodName, message, LogType.Info);
                        }
                        else
                        {
                            // Reached when the count is not exactly 1 or a heartbeat-API monitor's
                            // updater gate stayed closed.
                            ServiceLogger.WriteToFile(ServiceName, MethodName, "Cannot Send Message", LogType.Info);
                        }
                    }
                });

                // Final save: persists this pass's counts and the updater back-online times in one
                // context.
                using (IxroLinModuleEntities _db = new IxroLinModuleEntities())
                {
                    // Ids of every monitor checked in this pass; ids of rows not checked are not
                    // touched.
                    List<Guid> serviceIdList = serviceMonitorLists.Select(s => s.ServiceId).ToList();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "serviceIdList = " + Utility.ConvertModelToString(serviceIdList, false), LogType.Info);

                    // Fresh tracked copies of the same rows; Find below always matches because
                    // this query filtered by the same ids.
                    var updateServiceList = _db.ServiceMonitorLists.Where(w => serviceIdList.Contains(w.ServiceId)).ToList();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "updateServiceList = " + Utility.ConvertModelToString(updateServiceList, false), LogType.Info);

                    updateServiceList.ForEach(updateService =>
                    {
                        // Only DownCount and the update time are copied; LastHeartBeat and the
                        // defaulted threshold in memory are not written here.
                        updateService.DownCount = serviceMonitorLists.Find(f => f.ServiceId == updateService.ServiceId).DownCount;
                        updateService.UpdatedDateTIme = DateTime.UtcNow;
                        _db.Entry(updateService).State = System.Data.Entity.EntityState.Modified;
                    });

                    // Without a configured Misc id a new random Guid is used, which matches no
                    // row, so the back-online list is not saved in that case.
                    Guid MUBackOnlineGuid = !string.IsNullOrEmpty(MiscellaneousService.GetMiscGuid((int)MiscEnum.MULastBackOnline)) ? new Guid(MiscellaneousService.GetMiscGuid((int)MiscEnum.MULastBackOnline)) : Guid.NewGuid();
                    Misc backOnlineSetting = _db.Miscs.Where(w => w.RowId == MUBackOnlineGuid).FirstOrDefault();
                    if (backOnlineSetting != null)
                    {
                        // Stores the list as changed during this pass, including times refreshed
                        // for updaters seen online.
                        backOnlineSetting.SettingValue = Utility.ConvertModelToString(MULastBackOnlineList, false);
                        _db.Entry(backOnlineSetting).State = System.Data.Entity.EntityState.Modified;
                    }

                    // One SaveChanges commits the counts and the back-online setting together.
                    _db.SaveChanges();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "Finish Update Downcount in DB", LogType.Info);
                }

                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so the caller sees no failure and the next pass starts
                // from the last saved counts.
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }

        /// <summary>
        /// Counts consecutive checks where ConfigurationService.IsCentralServerListenerAlive is
        /// false in the static DownCount. The first four misses are silent, the fifth sends an
        /// offline alert, and the first alive check after five or more misses sends a back-online
        /// alert. Example: six false checks then a true one alert at the 5th (offline count 1) and
        /// at the 7th, which also resets the count to 0.
        /// </summary>
        public static void CheckServerListenerOfflineStatus()
        {
            string MethodName = "CheckServerListenerOfflineStatus";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);

                string ServerName = Utility.GetServerIdentification("ServerName");
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ServerName = " + ServerName, LogType.Info);

                // Misses tolerated before an alert is sent.
                int DownCountThreshold = 4;

                string message = "";
                string DataManagerUrl = SystemSettingsService.GetDataManagerUrl();
                // Read once per call; the branch taken depends only on this flag.
                if (ConfigurationService.IsCentralServerListenerAlive)
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "Web Socket Alive", LogType.Info);

                    //is back online - revert back DownCount to 0
                    if (DownCount > DownCountThreshold)
                    {
                        message = string.Format("{0} Server Server Listener is back online.", ServerName);

                        // Both channels get the same text, in the same order as the other alerts.
                        RocketChatMessagePayloadViewModel rocketChatPayload = new RocketChatMessagePayloadViewModel
                        {
                            roomId = "YOUR_ROCKETCHAT_ROOM_ID",
                            MessageToBeSend = message
                        };
                        SendMessageRequest sendMessageRequest = new SendMessageRequest
                        {
                            MessageType = 1,
                            MessageObject = rocketChatPayload
                        };
                        WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", sendMessageRequest.Serialize());

                        TelegramMessagePayloadViewModel telegramPayload = new TelegramMessagePayloadViewModel
                        {
                            TelegramChatID = "YOUR_TELEGRAM_CHAT_ID",
                            Message = message
                        };
                        sendMessageRequest = new SendMessageRequest
                        {
                            MessageType = 5, //to Telegram
                            MessageObject = telegramPayload
                        };
                        WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", Utility.Serialize(sendMessageRequest));
                    }

                    // Reset on every alive check, so misses must be consecutive to reach the
                    // threshold.
                    DownCount = 0;
                }
                else
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "Web Socket Alive", LogType.Info);

                    // No upper bound; it keeps rising for as long as the listener stays down.
                    DownCount++;

                    // Holds only when DownCount is 5, so the offline alert is sent once per outage
                    // and the count it shows is always 1.
                    if (DownCount > DownCountThreshold && (DownCount - DownCountThreshold) == 1)
                    {
                        message = string.Format("{0} Server Server Listener is currently offline. ||The current offline count is {1}.", ServerName, DownCount - DownCountThreshold);
                        message = message.Replace("||", System.Environment.NewLine);

                        // Same two posts as the recovery alert, with the offline text.
                        RocketChatMessagePayloadViewModel rocketChatPayload = new RocketChatMessagePayloadViewModel
                        {
                            roomId = "YOUR_ROCKETCHAT_ROOM_ID",
                            MessageToBeSend = message
                        };
                        SendMessageRequest sendMessageRequest = new SendMessageRequest
                        {
                            MessageType = 1,
                            MessageObject = rocketChatPayload
                        };
                        WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", sendMessageRequest.Serialize());

                        TelegramMessagePayloadViewModel telegramPayload = new TelegramMessagePayloadViewModel
                        {
                            TelegramChatID = "YOUR_TELEGRAM_CHAT_ID",
                            Message = message
                        };
                        sendMessageRequest = new SendMessageRequest
                        {
                            MessageType = 5, //to Telegram
                            MessageObject = telegramPayload
                        };
                        WebClientService.WebClientPostAPICall(DataManagerUrl + "/Message/sendMessage", Utility.Serialize(sendMessageRequest));
                    }
                }

                // Logs the threshold, count and message, which stays empty on calls that sent
                // nothing.
                ServiceLogger.WriteToFile(ServiceName, MethodName, "DownCountThreshold = " + DownCountThreshold.ToString(), LogType.Info);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "DownCount = " + DownCount.ToString(), LogType.Info);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Message = " + message, LogType.Info);

                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }

        /// <summary>
        /// Makes sure a "ServerListener" monitor row exists and that its id is stored in module
        /// config. Once config holds any id the method does nothing, without checking the database.
        /// A new row is a non-website monitor with a 900000 ms threshold, so ServiceMonitoring
        /// judges it by heartbeat age.
        /// </summary>
        public static void RegisterServerListener()
        {
            string MethodName = "RegisterServerListener";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);

                string ServiceMonitorId = Utility.GetIxroLinModuleConfig("ServerListenerServiceMonitorId");
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ServiceMonitorID = " + ServiceMonitorId, LogType.Info);

                // Empty or missing config value is the only case that touches the database.
                if (string.IsNullOrEmpty(ServiceMonitorId))
                {
                    using (IxroLinModuleEntities _db = new IxroLinModuleEntities())
                    {
                        // Matched by name only; if several rows share it, the first returned is
                        // used.
                        ServiceMonitorList serviceMonitor = _db.ServiceMonitorLists.Where(w => w.ServiceName == "ServerListener").FirstOrDefault();
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "serviceMonitor = " + Utility.ConvertModelToString(serviceMonitor, false), LogType.Info);

                        // Used only when no row exists; otherwise replaced by the existing row's
                        // id.
                        Guid trueServiceId = Guid.NewGuid();
                        if (serviceMonitor == null)
                        {
                            //Add Server Listener ServiceMonitor
                            ServiceMonitorList newServiceMonitor = new ServiceMonitorList()
                            {
                                ServiceId = trueServiceId,
                                ModuleGUID = new Guid(Utility.ThisServerModuleGUID()),
                                IsThirdPartySoftware = false,
                                Type = "",
                                ServiceName = "ServerListener",
                                ServiceUrl = "",
                                ProjectType = (long)ModuleListProjectType.Others,
                                DownCount = 0,
                                OnlineRespondValue = "",
                                NeedMonitor = true,
                                LastHeartBeat = DateTime.UtcNow,
                                ErrorMessage = "",
                                CreatedDateTime = DateTime.UtcNow,
                                UpdatedDateTIme = DateTime.UtcNow,
                                ServiceOfflineThreshold = 900000, //15 mins
                                SendMessageChannelDetails = "",
                                IsUsingDefaultSendMessageChannelDetails = false,
                                IsUsingRCMHBAPI = false
                            };
                            // LastHeartBeat starts at now, so the new row does not count as
                            // offline on the next monitoring pass.
                            _db.ServiceMonitorLists.Add(newServiceMonitor);
                            _db.SaveChanges();
                        }
                        else
                        {
                            // Reuses the existing row so a repeat call with empty config does not
                            // add a second one.
                            trueServiceId = serviceMonitor.ServiceId;
                        }

                        // Inside this block ServiceMonitorId is already empty, so the id is always
                        // written, upper-cased.
                        if (string.IsNullOrEmpty(ServiceMonitorId) || serviceMonitor == null)
                        {
                            //Register to LocalConfig
                            bool UpdateRCMConfigStatus = Utility.UpdateIxroLinModuleConfig("ServerListenerServiceMonitorId", trueServiceId.ToString().ToUpper());
                            // The result is only logged; a failed write leaves config empty and
                            // the next call finds the row by name instead of adding another.
                            ServiceLogger.WriteToFile(ServiceName, MethodName, "UpdateRCMConfigStatus = " + UpdateRCMConfigStatus.ToString(), LogType.Info);
                        }
                    }
                }

                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }

        /// <summary>
        /// Replaces #ServiceName# in the path, reads the selected value and compares its text with
        /// expectedResponse using case-sensitive ordinal equality. An object payload is tried
        /// first, then an array payload; any parse or selection failure gives false. Example: path
        /// "$.jobs[?(@.name=='#ServiceName#')].state", serviceName "Job1", payload
        /// {"jobs":[{"name":"Job1","state":"RUNNING"}]} and expected "RUNNING" give true; two jobs
        /// named Job1 make SelectToken throw, the array parse then throws too, and the result is
        /// false.
        /// </summary>
        public static bool EvaluateModuleStatus(string JsonPathSyntax, string statusPayload = null, string serviceName = null, string expectedResponse = null)
        {
            string restartingSamplePayload = @"
                {
                    'jobs': [{
                        'jid': '167f53acd9c3b4a7b071c4074eaa0c15',
                        'name': 'LOG-Flink',
                        'state': 'RESTARTING',
                        'start-time': 1601018049569,
                        'end-time': -1,
                        'duration': 95132,
                        'last-modification': 1601018144100,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': '4b107bd4236490e710559ea6eb0f92ae',
                        'name': 'Ignite-Updater',
                        'state': 'FAILED',
                        'start-time': 1601017858912,
                        'end-time': 1601018144090,
                        'duration': 285178,
                        'last-modification': 1601018144090,
                        'tasks': {
                                    'total': 1,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 0,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': 'fffa9f905c74f489f3f14984ee3d99ad',
                        'name': 'LOG-Flink',
                        'state': 'CANCELED',
                        'start-time': 1601017986212,
                        'end-time': 1601018044975,
                        'duration': 58763,
                        'last-modification': 1601018044975,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 16,
                            'failed': 0,
                            'reconciling': 0
                        }
                            }, {
                                'jid': 'daefefc8f7056038dd32a0fe8429aaf9',
                        'name': 'LOG-Flink',
                        'state': 'FAILED',
                        'start-time': 1601017926525,
                        'end-time': 1601017946674,
                        'duration': 20149,
                        'last-modification': 1601017946674,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': '55ad2874d4f17e44db335874baf2fc0c',
                        'name': 'LOG-Flink',
                        'state': 'FAILED',
                        'start-time': 1601017870080,
                        'end-time': 1601017890704,
                        'duration': 20624,
                        'last-modification': 1601017890704,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': '663a8054b7ffd524fe40e46854b8d6bb',
                        'name': 'LOG-Flink',
                        'state': 'CANCELED',
                        'start-time': 1601017850807,
                        'end-time': 1601017866234,
                        'duration': 15427,
                        'last-modification': 1601017866234,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': 'b7903edcd4149f3fae853175b9a55273',
                        'name': 'LHB-Flink',
                        'state': 'FAILED',
                        'start-time': 1601017854736,
                        'end-time': 1601018144094,
                        'duration': 289358,
                        'last-modification': 1601018144094,
                        'tasks': {
                                    'total': 5,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 4,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }]
                }
                ";

            string runningSamplePayload = @"
                {
                    'jobs': [{
                        'jid': '167f53acd9c3b4a7b071c4074eaa0c15',
                        'name': 'LOG-Flink',
                        'state': 'RUNNING',
                        'start-time': 1601018049569,
                        'end-time': -1,
                        'duration': 95132,
                        'last-modification': 1601018144100,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': '4b107bd4236490e710559ea6eb0f92ae',
                        'name': 'Ignite-Updater',
                        'state': 'FAILED',
                        'start-time': 1601017858912,
                        'end-time': 1601018144090,
                        'duration': 285178,
                        'last-modification': 1601018144090,
                        'tasks': {
                                    'total': 1,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 0,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': 'fffa9f905c74f489f3f14984ee3d99ad',
                        'name': 'LOG-Flink',
                        'state': 'CANCELED',
                        'start-time': 1601017986212,
                        'end-time': 1601018044975,
                        'duration': 58763,
                        'last-modification': 1601018044975,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 16,
                            'failed': 0,
                            'reconciling': 0
                        }
                            }, {
                                'jid': 'daefefc8f7056038dd32a0fe8429aaf9',
                        'name': 'LOG-Flink',
                        'state': 'FAILED',
                        'start-time': 1601017926525,
                        'end-time': 1601017946674,
                        'duration': 20149,
                        'last-modification': 1601017946674,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': '55ad2874d4f17e44db335874baf2fc0c',
                        'name': 'LOG-Flink',
                        'state': 'FAILED',
                        'start-time': 1601017870080,
                        'end-time': 1601017890704,
                        'duration': 20624,
                        'last-modification': 1601017890704,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': '663a8054b7ffd524fe40e46854b8d6bb',
                        'name': 'LOG-Flink',
                        'state': 'CANCELED',
                        'start-time': 1601017850807,
                        'end-time': 1601017866234,
                        'duration': 15427,
                        'last-modification': 1601017866234,
                        'tasks': {
                                    'total': 16,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 15,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }, {
                                'jid': 'b7903edcd4149f3fae853175b9a55273',
                        'name': 'LHB-Flink',
                        'state': 'FAILED',
                        'start-time': 1601017854736,
                        'end-time': 1601018144094,
                        'duration': 289358,
                        'last-modification': 1601018144094,
                        'tasks': {
                                    'total': 5,
                            'created': 0,
                            'scheduled': 0,
                            'deploying': 0,
                            'running': 0,
                            'finished': 0,
                            'canceling': 0,
                            'canceled': 4,
                            'failed': 1,
                            'reconciling': 0
                        }
                            }]
                }
                ";

            bool result = false;

            // Any empty input gives false without parsing.
            if (string.IsNullOrEmpty(statusPayload) || string.IsNullOrEmpty(serviceName) || string.IsNullOrEmpty(expectedResponse))
            {
                return result;
            }

            try
            {
                // A null JsonPathSyntax throws here and the outer catch returns false.
                JsonPathSyntax = JsonPathSyntax.Replace("#ServiceName#", serviceName);

                try
                {
                    // Json.NET's SelectToken throws when the path matches more than one token,
                    // which sends control to the array attempt.
                    JObject statusObject = JObject.Parse(statusPayload);

                    JToken status = statusObject.SelectToken(JsonPathSyntax);

                    // No match becomes "", which never equals expectedResponse because the guard
                    // rejects an empty one, so a missing value is false.
                    result = (status ?? "").ToString() == expectedResponse;

                    return result;
                }
                catch (Exception)
                {
                }

                // Reached when the payload is not an object or the object attempt threw; an object
                // payload fails JArray.Parse and ends as false.
                try
                {
                    JArray statusArray = JArray.Parse(statusPayload);

                    // Unlike the object branch, several matches are allowed and the first is used;
                    // no match makes First throw, which also ends as false.
                    string status = statusArray.SelectTokens(JsonPathSyntax).First().ToString();

                    result = (status ?? "") == expectedResponse;

                    return result;
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }

            // Reached only when both attempts threw.
            return result;
        }
    }
}
