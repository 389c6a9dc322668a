using Newtonsoft.Json;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RCM_WinSvc.Services
{
    /// <summary>
    /// Pulls update packages from the central server into the local module root. Every method logs
    /// and swallows its own exceptions, so callers never see a failure; the log file is the only
    /// record of one.
    /// </summary>
    public class DownloadService
    {
        static string ServiceName = "DownloadService";
        /// <summary>
        /// Downloads every revision of every app the central server lists, released or not.
        /// ModuleGUID is accepted but never read here. Nothing is fetched when the central server
        /// cannot be reached.
        /// </summary>
        public static void AppsDownload(string ModuleGUID)
        {
            string MethodName = "AppsDownload";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", 3);
                if (WebClientService.CanConnectToCentralServer(SystemSettingsService.GetCentralServerUrl()))
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Can contact to central server.", 3);
                    // The Key query value picks the package family; ModuleDownload asks for
                    // "Module" at the same endpoint.
                    var ApplistURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateZIPTypeList?Key=Apps";
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetAPPListURL = {ApplistURL}", 3);
                    var APPListResponse = WebClientService.WebClientGetAPICall(ApplistURL);
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetAPPListResponse = {APPListResponse}", 3);
                    // An empty or null response becomes an empty list, so the loop below is
                    // skipped rather than failing on a null deserialize result.
                    var APPIDList = !string.IsNullOrEmpty(APPListResponse) ? JsonConvert.DeserializeObject<List<string>>(APPListResponse) : new List<string>();
                    if (APPIDList.Count() != 0)
                    {
                        APPIDList.ForEach(x =>
                        {
                            // IsReleasedOnly=false and no CurrentRevision, so the whole revision
                            // history of the app comes back, unlike the module path, which asks
                            // only for releases after the local revision.
                            var RevisionListURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateArchiveDetails?GUID={x}&IsReleasedOnly=false&ModuleType=2";
                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListURL = {RevisionListURL}", 3);

                            var RevisionListReponse = WebClientService.WebClientGetAPICall(RevisionListURL);
                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListResponse = {RevisionListReponse}", 3);

                            var CentralModuleVersionList = !string.IsNullOrEmpty(RevisionListReponse) ? JsonConvert.DeserializeObject<List<RCM_WinSvc.Databases.ModuleVersion>>(RevisionListReponse) : new List<Databases.ModuleVersion>();
                            if (CentralModuleVersionList.Count() != 0)
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleVersionList count not equal to 0", 3);
                                // Reads the second underscore-separated part of the first zip
                                // name. A name with no underscore logs an empty app name.
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"App Name = {CentralModuleVersionList[0].ZipFileName.Split('_').ElementAtOrDefault(1)}", 3);
                                CentralModuleVersionList.ForEach(f =>
                                {
                                    // The same relative path is used both under the local module
                                    // root and after the central server URL, so the local folder
                                    // layout mirrors the server's download layout.
                                    var path = Utility.GetDownloadZIPFilePath(f, "Apps");
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Path = {path}", 3);
                                    var storepath = Utility.IxroLinModuleRoot() + path;
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"StorePath = {storepath}", 3);
                                    // The folder is created before the file name is checked below,
                                    // so a rejected name can still leave an empty folder behind.
                                    Utility.CreateDirectoryIfNotExists(storepath);
                                    var DownloadURL = $@"{SystemSettingsService.GetCentralServerUrl()}{path}{f.ZipFileName}";
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadUrl = {DownloadURL}", 3);
                                    var DownloadFilePath = storepath + f.ZipFileName;
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadLocalPath = {DownloadFilePath}", 3);
                                    try
                                    {
                                        // The name comes from the server response and is appended
                                        // to a local path. Only a bare file name is accepted; any
                                        // directory part, "." or "..", or an empty name is skipped
                                        // before anything is written.
                                        if (!IsPlainFileName(f.ZipFileName))
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Invalid file name {f.ZipFileName}", 2);
                                            // Inside ForEach, return only ends this lambda call,
                                            // so the next revision is still processed.
                                            return;
                                        }
                                        bool IsDownloadRequired = false;
                                        if (System.IO.File.Exists(DownloadFilePath))
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, "File Exists.", 3);
                                            // A file that is already there and whose MD5 equals
                                            // the published one is kept. Any mismatch, including a
                                            // partial earlier download, makes it be fetched again.
                                            var md5 = Utility.MD5Generator(DownloadFilePath);
                                            if (md5 == f.UpdateArchiveMd5)
                                            {
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 match for {f.ZipFileName}", 3);
                                            }
                                            else
                                            {
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 not match for  = {f.ZipFileName}", 3);
                                                IsDownloadRequired = true;
                                            }
                                        }
                                        else
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, "File Not Exists.", 3);
                                            IsDownloadRequired = true;
                                        }
                                        bool result = false;
                                        if (IsDownloadRequired)
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Download File {f.ZipFileName}", 3);
                                            // The expected MD5 is passed in, so the helper can
                                            // check the new file; a false result is only logged
                                            // and the next revision goes on.
                                            result = WebClientService.WebClientDownloadFile(DownloadURL, DownloadFilePath, f.UpdateArchiveMd5);
                                            if (result)
                                            {
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download Sucess for {f.ZipFileName}", 3);
                                            }
                                            else
                                            {
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download failed for {f.ZipFileName}", 3);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // This per-file catch keeps one bad package from stopping
                                        // the rest of the list.
                                        ServiceLogger.WriteToFile(ServiceName, MethodName, f.ZipFileName + " | " + ex.GetExceptionDetails(), 2);
                                    }
                                });
                            }
                        });
                    }

                }
                else
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Unable to contact to central server.", 3);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", 1);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), 0);
            }
        }
        /// <summary>
        /// Downloads released module revisions newer than the one recorded locally for this
        /// server's ModuleGUID, one module ID at a time.
        /// </summary>
        public static void ModuleDownload(string ModuleGUID)
        {
            string MethodName = "ModuleDownload";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", 3);
                if (WebClientService.CanConnectToCentralServer(SystemSettingsService.GetCentralServerUrl()))
                {
                    var ModulelistURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateZIPTypeList?Key=Module";
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleListURL = {ModulelistURL}", 3);
                    var ModuleListResponse = WebClientService.WebClientGetAPICall(ModulelistURL);
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleListResponse = {ModuleListResponse}", 3);

                    // An empty or null response gives an empty list and nothing is downloaded.
                    var ModuleIDList = !string.IsNullOrEmpty(ModuleListResponse) ? JsonConvert.DeserializeObject<List<string>>(ModuleListResponse) : new List<string>();
                    if (ModuleIDList.Count() != 0)
                    {
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Module ID List not equal to 0", 3);
                        ModuleIDList.ForEach(x =>
                        {
                            // Each module is handled by a method that catches its own exceptions,
                            // so one failing module does not stop the others.
                            CompareVersionAndDownloadFile(ModuleGUID, x);
                        });
                    }
                }
                else
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Unable to contact to central server.", 3);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", 1);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), 0);
            }
        }

        /// <summary>
        /// Asks the central server only for released revisions above the local CurrentRevision
        /// (ModuleType=1), then fetches any that are missing or fail the MD5 check. With no local
        /// record the revision is 0, so every released revision is requested.
        /// </summary>
        public static void CompareVersionAndDownloadFile(string ModuleGUID, string ModuleID)
        {
            string MethodName = $@"CompareVersionAndDownloadFile";
            try
            {
                // Revision lookup is scoped to this server's ModuleGUID; another server's rows in
                // the same table do not count.
                var CurrentRevision = GetCurrentRevision("Module", ModuleID, ModuleGUID);
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"CurrentRevision = {CurrentRevision.ToString()}", 3);
                var RevisionListURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateArchiveDetails?GUID={ModuleID}&IsReleasedOnly=true&CurrentRevision={CurrentRevision.ToString()}&ModuleType=1";
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListURL = {RevisionListURL}", 3);
                var RevisionListReponse = WebClientService.WebClientGetAPICall(RevisionListURL);
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListResponse = {RevisionListReponse}", 3);
                var CentralModuleVersionList = !string.IsNullOrEmpty(RevisionListReponse) ? JsonConvert.DeserializeObject<List<RCM_WinSvc.Databases.ModuleVersion>>(RevisionListReponse) : new List<Databases.ModuleVersion>();
                if (CentralModuleVersionList.Count() != 0)
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleVersionList count not equal to 0", 3);
                    CentralModuleVersionList.ForEach(f =>
                    {
                        var path = Utility.GetDownloadZIPFilePath(f, "Module");
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Path = {path}", 3);
                        var storepath = Utility.IxroLinModuleRoot() + path;
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"StorePath = {storepath}", 3);
                        Utility.CreateDirectoryIfNotExists(storepath);
                        var DownloadURL = $@"{SystemSettingsService.GetCentralServerUrl()}{path}{f.ZipFileName}";
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadUrl = {DownloadURL}", 3);
                        var DownloadFilePath = storepath + f.ZipFileName;
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadLocalPath = {DownloadFilePath}", 3);
                        try
                        {
                            // Same bare-file-name rule as for apps: the name comes from the server
                            // and must not reach outside storepath.
                            if (!IsPlainFileName(f.ZipFileName))
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Invalid file name {f.ZipFileName}", 2);
                                return;
                            }
                            bool IsDownloadRequired = false;
                            if (System.IO.File.Exists(DownloadFilePath))
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File exist {f.ZipFileName}", 3);
                                var md5 = Utility.MD5Generator(DownloadFilePath);
                                if (md5 == f.UpdateArchiveMd5)
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 Match for {f.ZipFileName}", 3);
                                }
                                else
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 Not Match for {f.ZipFileName}", 3);
                                    IsDownloadRequired = true;
                                }

                            }
                            else
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File not exist {f.ZipFileName}", 3);
                                IsDownloadRequired = true;
                            }
                            bool result = false;
                            if (IsDownloadRequired)
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Download File {f.ZipFileName}", 3);
                                result = WebClientService.WebClientDownloadFile(DownloadURL, DownloadFilePath, f.UpdateArchiveMd5);
                                if (result)
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download Success for {f.ZipFileName}", 3);
                                }
                                else
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download Failed for {f.ZipFileName}", 3);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ServiceLogger.WriteToFile(ServiceName, MethodName, f.ZipFileName + " | " + ex.GetExceptionDetails(), 2);
                        }

                    });
                }
                else
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleVersionList = {CentralModuleVersionList.Count().ToString()}", 3);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", 1);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), 0);
            }
        }
        /// <summary>
        /// True only for a non-empty name with no directory part. Path.GetFileName drops anything
        /// up to the last separator, so "a/b.zip" gives "b.zip", which differs from the input and
        /// is rejected. "." and ".." pass that test and are listed by hand.
        /// </summary>
        private static bool IsPlainFileName(string FileName)
        {
            return !string.IsNullOrEmpty(FileName)
                && FileName != "."
                && FileName != ".."
                && System.IO.Path.GetFileName(FileName) == FileName;
        }
        /// <summary>
        /// Returns the highest CurrentRevision stored for this module ID and ModuleGUID, or 0 when
        /// there is no row, when Type is "Apps" or an unknown value, or when the query throws.
        /// </summary>
        public static long GetCurrentRevision(string Type, string GUID, string ModuleGUID)
        {
            long Revision = 0;
            // The method name holds the type and ID, so the log lines for each module can be told
            // apart.
            string MethodName = $@"GetCurrentRevisionFor{Type}-{GUID}";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", 3);
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleGUID = {ModuleGUID}", 3);
                using (var Context = new Databases.IxroLinModuleEntities())
                {
                    string CheckType = Type;
                    switch (CheckType)
                    {
                        case "Apps":
                            break;
                        case "Module":
                            {
                                // OrderByDescending with FirstOrDefault picks the largest revision
                                // if duplicate rows exist; an empty match yields 0.
                                Revision = Context.ModuleLists.Where(w => w.ModuleId == GUID && w.ModuleGUID == ModuleGUID).OrderByDescending(o => o.CurrentRevision).Select(s => s.CurrentRevision).FirstOrDefault();
                            }
                            break;
                    }
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Revision = {Revision.ToString()}", 3);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", 1);

            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), 0);
            }
            return Revision;
        }
    }
}
