/*
 * Runs maintenance jobs against the module database and the local APIs. Settings are stored as
 * rows in the Miscs table, each found by a fixed row id from GetMiscGuid and read with GetMisc.
 * GetModuleUpdaterLastBackOnline uses that pair to store a heartbeat snapshot once and reuse it
 * afterwards. The other methods each open their own entity context, read module or service monitor
 * rows, and then either update those rows or call HTTP GET endpoints on the local servers. Each
 * method catches and logs its own exceptions, except for the first steps of
 * GetModuleUpdaterLastBackOnline, which run before its try.
 */
using Newtonsoft.Json;
using RCM_WinSvc.Databases;
using RCM_WinSvc.Enums;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using RCM_WinSvc.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace RCM_WinSvc.Services
{
    public class MiscellaneousService
    {
        private static string ServiceName = "MiscellaneousService";
        #region StandardMethod
        /// <summary>
        /// Maps a MiscEnum value to the fixed RowId of its row in Miscs. Any type without a case
        /// gets an empty string.
        /// </summary>
        public static string GetMiscGuid(int Type)
        {
            string result = "";
            try
            {
                // Only MiscEnum.MULastBackOnline has a case; any other value leaves result empty,
                // and passing that empty string to new Guid throws FormatException.
                switch (Type)
                {
                    case (int)MiscEnum.MULastBackOnline:
                        result = "D61B7225-6CAD-4D66-94F9-A05AAACAACF6";
                        break;
                }
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Returns the SettingValue of the Miscs row with this RowId. It returns null when no row
        /// matches, because FirstOrDefault on a string yields null. It returns an empty string when
        /// the query throws, because the assignment never runs. Callers that test with
        /// IsNullOrEmpty treat both cases the same.
        /// </summary>
        public static string GetMisc(Guid RowId)
        {
            string result = "";
            try
            {
                using (IxroLinModuleEntities _ixroLinModuleEntities = new IxroLinModuleEntities())
                {
                    result = _ixroLinModuleEntities.Miscs.Where(w => w.RowId == RowId).Select(s => s.SettingValue).FirstOrDefault();
                }
            }
            catch (Exception)
            {

            }
            return result;

        }
        #endregion
        #region OtherMethod
        /// <summary>
        /// Returns the last heartbeat of each service monitor joined to a Module Updater module. On
        /// the first call, with no stored value, it builds the list from the database and saves it
        /// as JSON under the fixed row id. Later calls deserialize the stored JSON, so they return
        /// the times captured on the first call, not the current heartbeats.
        /// </summary>
        public static List<ModuleUpdaterLastBackOnlineVM> GetModuleUpdaterLastBackOnline()
        {
            string MethodName = "GetModuleUpdaterLastBackOnline";
            ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
            // Runs before the try, so an exception here, such as a malformed id from GetMiscGuid,
            // goes to the caller instead of being logged.
            Guid MiscRowId = new Guid(GetMiscGuid((int)MiscEnum.MULastBackOnline));
            ServiceLogger.WriteToFile(ServiceName, MethodName, "Guid = " + MiscRowId.ToString(), Priority.normal);
            string SettingName = "ModuleUpdateLastBackOnline";
            string ModuleUpdaterGuid = Utility.GetIxroLinModuleGUID((int)IxroLinModuleEnum.ModuleUpdater);
            ServiceLogger.WriteToFile(ServiceName, MethodName, "MU Guid = " + ModuleUpdaterGuid, Priority.normal);
            List<ModuleUpdaterLastBackOnlineVM> LastBackOnlineList = new List<ModuleUpdaterLastBackOnlineVM>();
            try
            {
                
                string SettingValue = GetMisc(MiscRowId);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "SettingValue = " + SettingValue, Priority.normal);
                // A missing row (null) and a failed read (empty string) both take this branch and
                // build the snapshot.
                if (string.IsNullOrEmpty(SettingValue))
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "If", Priority.normal);
                    using (IxroLinModuleEntities _ixroLinModuleEntities = new IxroLinModuleEntities())
                    {
                        // Inner join: a module whose ServiceMonitorId has no matching
                        // ServiceMonitorLists row is left out. Each match adds one entry, with
                        // that service's LastHeartBeat as its back-online time.
                        LastBackOnlineList = (from ml in _ixroLinModuleEntities.ModuleLists
                                              join sml in _ixroLinModuleEntities.ServiceMonitorLists on ml.ServiceMonitorId equals sml.ServiceId
                                              where ml.ModuleId == ModuleUpdaterGuid
                                              select new ModuleUpdaterLastBackOnlineVM()
                                              {
                                                  ServiceId = sml.ServiceId,
                                                  ModuleGuid = ml.ModuleGUID,
                                                  LastBackOnlineDateTime = sml.LastHeartBeat
                                              }).ToList();

                        // Saving the snapshot under the fixed row id lets later calls read it
                        // through GetMisc instead of running the join again.
                        Misc _misc = new Misc();
                        _misc.RowId = MiscRowId;
                        _misc.SettingName = SettingName;
                        _misc.SettingValue = Utility.ConvertModelToString(LastBackOnlineList, false);
                        _ixroLinModuleEntities.Miscs.Add(_misc);
                        _ixroLinModuleEntities.SaveChanges();
                    }
                }
                else
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "Else", Priority.normal);
                    // Deserializes the JSON written by the branch above. Stored text that is not
                    // valid JSON for this list throws, and the catch then returns the empty list
                    // created before the try.
                    LastBackOnlineList = JsonConvert.DeserializeObject<List<ModuleUpdaterLastBackOnlineVM>>(SettingValue);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "MU Last Back Online List = " + Utility.ConvertModelToString(LastBackOnlineList, false), Priority.normal);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Exception = " + Utility.ConvertModelToString(ex, false), Priority.high);
            }
            return LastBackOnlineList;
        }
        /// <summary>
        /// Calls the module API's AddServiceMonitorIdForModuleIfNull endpoint only when at least
        /// one ModuleLists row, for any module, has a null ServiceMonitorId. The call is made once
        /// however many rows qualify, and its response is not read.
        /// </summary>
        public static void AddServiceMonitorIdForModuleIfNull(string ModuleGUID)
        {
            string MethodName = "AddServiceMonitorIdForModuleIfNull";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                List<ModuleList> moduleList = new List<ModuleList>();
                using (IxroLinModuleEntities _ixroLinModuleEntities = new IxroLinModuleEntities())
                {
                    // The context is disposed before the HTTP call, so no database connection
                    // stays open while the API responds.
                    moduleList = _ixroLinModuleEntities.ModuleLists.Where(w => w.ServiceMonitorId == null).ToList();
                }
                if (moduleList.Count() > 0)
                {
                    string url = Utility.GetIxroLinModuleURL() + "api/action/AddServiceMonitorIdForModuleIfNull?UpdateProjectType=true";
                    WebClientService.WebClientGetAPICall(url);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high);
            }
        }
        /// <summary>
        /// Sets IsUsingRCMHBAPI to true on every service monitor that belongs to a Service Board
        /// module, saving all changes in one call.
        /// </summary>
        public static void UpdateServiceMonitorIsUsingRCMAPI(string ModuleGUID)
        {
            string MethodName = "UpdateServiceMonitorIsUsingRCMAPI";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                List<ServiceMonitorList> serviceMonitorLists = new List<ServiceMonitorList>();
                string SBModuleGUID = Utility.GetIxroLinModuleGUID((int)IxroLinModuleEnum.ServiceBoard);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "SBModuleGUID = " + SBModuleGUID, Priority.normal);
                using (IxroLinModuleEntities _ixroLinModuleEntities = new IxroLinModuleEntities())
                {
                    // Collects the ServiceMonitorId of each Service Board module row; the list can
                    // contain nulls for modules not yet linked to a monitor.
                    List<Guid?> SBServiceIDList = _ixroLinModuleEntities.ModuleLists.Where(w => w.ModuleId == SBModuleGUID).Select(s => s.ServiceMonitorId).ToList();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "SBServiceIDList = " + Utility.ConvertModelToString(SBServiceIDList, false), Priority.normal);
                    // Contains on the in-memory list becomes an SQL IN filter, so all matching
                    // monitors load in one query. An empty list loads no rows, and SaveChanges
                    // then writes nothing.
                    serviceMonitorLists = _ixroLinModuleEntities.ServiceMonitorLists.Where(w => SBServiceIDList.Contains(w.ServiceId)).ToList();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "ServiceMonitorList = " + Utility.ConvertModelToString(serviceMonitorLists, false), Priority.normal);
                    serviceMonitorLists.ForEach(x =>
                    {
                        x.IsUsingRCMHBAPI = true;
                        // Marking each entity Modified makes the single SaveChanges after the loop
                        // update every column of these rows.
                        _ixroLinModuleEntities.Entry(x).State = EntityState.Modified;
                    });
                    _ixroLinModuleEntities.SaveChanges();
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high);
            }
        }
        /// <summary>
        /// Asks the local RCCP server, with a GET, to run its Pulsar function check. This method
        /// makes no decision on the reply and only logs it.
        /// </summary>
        public static void CheckAndRestartPulsarFunction(string ModuleGUID)
        {
            string MethodName = "CheckAndRestartPulsarFunction";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                //Starting to call PulsarFunctionCheck RCM API
                string url = SystemSettingsService.GetLocalRCCPUrl() + "api/action/PulsarFunctionCheck";
                ServiceLogger.WriteToFile(ServiceName, MethodName, "URL = " + url, Priority.normal);
                string responsestring = WebClientService.WebClientGetAPICall(url);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "ResponseString = " + responsestring, Priority.normal);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high);
            }
        }
        /// <summary>
        /// Checks the backhaul only when the module row with this ModuleGUID is installed, and asks
        /// the local RCM server to start the backhaul when the status call does not report true.
        /// </summary>
        public static void CheckServerBackhaul(string ModuleGUID)
        {
            string MethodName = "CheckServerBackhaul";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                bool IsBackhaulInstall = false;
                // FirstOrDefault on the bool column yields true only when a row matches the GUID
                // with IsInstalled set. No match gives the default false, so an unknown GUID skips
                // the check.
                using (IxroLinModuleEntities _ixroLinModuleEntities = new IxroLinModuleEntities())
                {
                    //CHECK STATUS  
                    IsBackhaulInstall = _ixroLinModuleEntities.ModuleLists.Where(w => w.ModuleGUID == ModuleGUID && w.IsInstalled).Select(s => s.IsInstalled).FirstOrDefault();
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "IsBackhaulInstall = " + IsBackhaulInstall.ToString(), Priority.normal);
                if (IsBackhaulInstall)
                {
                    string url = SystemSettingsService.GetLocalRCMUrl() + "api/action/CheckBackhaulStatus";
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "CheckBackhaulStatusURL = " + url, Priority.normal);
                    string responsestring = WebClientService.WebClientGetAPICall(url);
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "ResponseString = " + responsestring, Priority.normal);

                    try
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any letter case and turns
                        // null into false. A reply of false, or a null reply, therefore calls
                        // StartBackhaul. A JSON-quoted "\"true\"" or any other text throws
                        // FormatException, which the inner catch logs at system priority without
                        // restarting anything.
                        if (!Convert.ToBoolean(responsestring))
                        {
                            //Retart Backhaul RCM Restart
                            string url2 = SystemSettingsService.GetLocalRCMUrl() + "api/action/StartBackhaul";
                            ServiceLogger.WriteToFile(ServiceName, MethodName, "StartBackhaulURL = " + url2, Priority.normal);
                            string responsestring2 = WebClientService.WebClientGetAPICall(url2);
                            ServiceLogger.WriteToFile(ServiceName, MethodName, "StartBackhaulResponseString = " + responsestring2, Priority.normal);
                        }
                    }
                    catch (Exception ex2)
                    {
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "Convert Boolean Catch" + responsestring, Priority.system);
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "Catch = " + Utility.ConvertModelToString(ex2, false) + responsestring, Priority.system);
                    }
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high);
            }
        }
        /// <summary>
        /// Calls the local RCM server's SyncRCM endpoint with a GET and logs its reply; the sync
        /// itself runs on that server.
        /// </summary>
        public static void CallSyncRCMAPI(string ModuleGUID)
        {
            string MethodName = "CallSyncRCMAPI";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", Priority.normal);
                string url = SystemSettingsService.GetLocalRCMUrl() + "api/action/SyncRCM";
                ServiceLogger.WriteToFile(ServiceName, MethodName, "URL = " + url, Priority.normal);
                var responsestring = WebClientService.WebClientGetAPICall(url);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "responsestring = " + responsestring, Priority.normal);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", Priority.unimportant);
            }
            catch (Exception ex) { ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), Priority.high); }
        }
        #endregion
    }
}
