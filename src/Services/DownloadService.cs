/*
 * Keeps local copies of update archives in step with the central server. For each ID the server
 * lists under a key, it asks for archive details. For each archive record it builds a relative
 * path, makes sure the local folder exists, and downloads the zip only when no local file exists
 * or the file's MD5 differs from the one the server reports. AppsDownload does this inline and
 * asks for every revision. ModuleDownload passes each module ID to CompareVersionAndDownloadFile,
 * which first reads the highest locally recorded revision through GetCurrentRevision and asks only
 * for released archives. IsPlainFileName checks each archive name before the existence check and
 * the download, and exceptions are caught and logged rather than rethrown.
 */
using Newtonsoft.Json;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RCM_WinSvc.Services
{
    public class DownloadService
    {
        /// <summary>
        /// Label passed as the first argument to every log call in this class.
        /// </summary>
        static string ServiceName = "DownloadService";
        /// <summary>
        /// Walks every app ID from the Apps list and checks each archive of each app against the
        /// local copy under the Apps folder kind.
        /// </summary>
        public static void AppsDownload(string ModuleGUID)
        {
            string MethodName = "AppsDownload";
            // The outer try catches what the per-file catch cannot, such as a JSON parse failure
            // on a list response, so such a failure ends the run with an Error log instead of
            // reaching the caller.
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);
                // Connectivity is checked once per run, and the requests that follow are made
                // without checking again.
                if (WebClientService.CanConnectToCentralServer(SystemSettingsService.GetCentralServerUrl()))
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Can contact to central server.", LogType.Info);
                    // The central URL is concatenated directly with the api path, so it needs to
                    // end with a slash for the request URL to be well formed.
                    var ApplistURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateZIPTypeList?Key=Apps";
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetAPPListURL = {ApplistURL}", LogType.Info);
                    var APPListResponse = WebClientService.WebClientGetAPICall(ApplistURL);
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetAPPListResponse = {APPListResponse}", LogType.Info);
                    // A null or empty response becomes an empty list and the loop is skipped. A
                    // response of literal JSON null deserializes to null, and Count then throws
                    // into the outer catch.
                    var APPIDList = !string.IsNullOrEmpty(APPListResponse) ? JsonConvert.DeserializeObject<List<string>>(APPListResponse) : new List<string>();
                    if (APPIDList.Count() != 0)
                    {
                        // App IDs are handled in list order. A failure on one archive stays in the
                        // per-file catch, but a revision list that fails to parse throws out of
                        // this ForEach and skips the remaining app IDs.
                        APPIDList.ForEach(x =>
                        {
                            // IsReleasedOnly=false with no CurrentRevision parameter requests the
                            // full revision list for this app, so every listed zip is checked
                            // again on each run.
                            var RevisionListURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateArchiveDetails?GUID={x}&IsReleasedOnly=false&ModuleType=2";
                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListURL = {RevisionListURL}", LogType.Info);

                            var RevisionListReponse = WebClientService.WebClientGetAPICall(RevisionListURL);
                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListResponse = {RevisionListReponse}", LogType.Info);

                            // The same null-or-empty rule as the app list applies: an empty
                            // response means no archives are checked for this app.
                            var CentralModuleVersionList = !string.IsNullOrEmpty(RevisionListReponse) ? JsonConvert.DeserializeObject<List<RCM_WinSvc.Databases.ModuleVersion>>(RevisionListReponse) : new List<Databases.ModuleVersion>();
                            if (CentralModuleVersionList.Count() != 0)
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleVersionList count not equal to 0", LogType.Info);
                                // Reads the second underscore-separated part of the first zip
                                // name. A name with no underscore logs an empty app name.
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"App Name = {CentralModuleVersionList[0].ZipFileName.Split('_').ElementAtOrDefault(1)}", LogType.Info);
                                // The relative path from GetDownloadZIPFilePath is used both as
                                // the folder under IxroLinModuleRoot and as the URL suffix after
                                // the central server address, so the local layout mirrors the
                                // server's.
                                CentralModuleVersionList.ForEach(f =>
                                {
                                    var path = Utility.GetDownloadZIPFilePath(f, "Apps");
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Path = {path}", LogType.Info);
                                    var storepath = Utility.IxroLinModuleRoot() + path;
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"StorePath = {storepath}", LogType.Info);
                                    // This runs before the name check below, so the folder exists
                                    // even for an archive whose name is then rejected.
                                    Utility.CreateDirectoryIfNotExists(storepath);
                                    var DownloadURL = $@"{SystemSettingsService.GetCentralServerUrl()}{path}{f.ZipFileName}";
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadUrl = {DownloadURL}", LogType.Info);
                                    // The local target is the store folder plus the
                                    // server-supplied name. IsPlainFileName rejects names with a
                                    // directory part before this path is used for any file check
                                    // or write.
                                    var DownloadFilePath = storepath + f.ZipFileName;
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadLocalPath = {DownloadFilePath}", LogType.Info);
                                    // The per-file try keeps an error in hashing, downloading or
                                    // file access for one archive from stopping the rest; the zip
                                    // name is logged with the exception as a Warning.
                                    try
                                    {
                                        if (!IsPlainFileName(f.ZipFileName))
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Invalid file name {f.ZipFileName}", LogType.Warning);
                                            // Inside the ForEach lambda, return only skips this
                                            // archive and continues with the next record.
                                            return;
                                        }
                                        // Decision table: no local file means download; a file
                                        // whose MD5 equals UpdateArchiveMd5 is kept; a file with a
                                        // different MD5 is downloaded again to the same path. The
                                        // comparison is an exact, case-sensitive string match, so
                                        // MD5Generator's output format has to match the server's.
                                        bool IsDownloadRequired = false;
                                        if (System.IO.File.Exists(DownloadFilePath))
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, "File Exists.", LogType.Info);
                                            var md5 = Utility.MD5Generator(DownloadFilePath);
                                            if (md5 == f.UpdateArchiveMd5)
                                            {
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 match for {f.ZipFileName}", LogType.Info);
                                            }
                                            else
                                            {
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 not match for  = {f.ZipFileName}", LogType.Info);
                                                IsDownloadRequired = true;
                                            }
                                        }
                                        else
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, "File Not Exists.", LogType.Info);
                                            IsDownloadRequired = true;
                                        }
                                        // result is used only to choose the success or failure log
                                        // line below.
                                        bool result = false;
                                        if (IsDownloadRequired)
                                        {
                                            ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Download File {f.ZipFileName}", LogType.Info);
                                            // The expected MD5 goes to the download call along
                                            // with the URL and local path.
                                            result = WebClientService.WebClientDownloadFile(DownloadURL, DownloadFilePath, f.UpdateArchiveMd5);
                                            if (result)
                                            {
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download Sucess for {f.ZipFileName}", LogType.Info);
                                            }
                                            else
                                            {
                                                // A failed download is logged at Info level, not
                                                // Warning or Error, and the loop moves on without
                                                // retrying.
                                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download failed for {f.ZipFileName}", LogType.Info);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ServiceLogger.WriteToFile(ServiceName, MethodName, f.ZipFileName + " | " + ex.GetExceptionDetails(), LogType.Warning);
                                    }
                                });
                            }
                        });
                    }

                }
                else
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Unable to contact to central server.", LogType.Info);
                }
                // This is logged whether or not the server was reachable, but not when the outer
                // catch fires.
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }
        /// <summary>
        /// Fetches the module ID list under key Module and passes each ID, together with this
        /// server's ModuleGUID, to CompareVersionAndDownloadFile. That method catches its own
        /// exceptions, so one module's failure does not stop the others.
        /// </summary>
        public static void ModuleDownload(string ModuleGUID)
        {
            string MethodName = "ModuleDownload";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);
                if (WebClientService.CanConnectToCentralServer(SystemSettingsService.GetCentralServerUrl()))
                {
                    var ModulelistURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateZIPTypeList?Key=Module";
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleListURL = {ModulelistURL}", LogType.Info);
                    var ModuleListResponse = WebClientService.WebClientGetAPICall(ModulelistURL);
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleListResponse = {ModuleListResponse}", LogType.Info);

                    // As with the app list, a null or empty response leaves an empty list and
                    // nothing is downloaded.
                    var ModuleIDList = !string.IsNullOrEmpty(ModuleListResponse) ? JsonConvert.DeserializeObject<List<string>>(ModuleListResponse) : new List<string>();
                    if (ModuleIDList.Count() != 0)
                    {
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Module ID List not equal to 0", LogType.Info);
                        ModuleIDList.ForEach(x =>
                        {
                            CompareVersionAndDownloadFile(ModuleGUID, x);
                        });
                    }
                }
                else
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Unable to contact to central server.", LogType.Info);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }

        /// <summary>
        /// Reads the local revision, then requests released archives only, sending that revision
        /// along. Example: if ModuleLists holds revisions 3 and 5 for this module and server,
        /// CurrentRevision=5 is sent; with no matching row, 0 is sent.
        /// </summary>
        public static void CompareVersionAndDownloadFile(string ModuleGUID, string ModuleID)
        {
            string MethodName = "CompareVersionAndDownloadFile";
            try
            {
                // GetCurrentRevision also returns 0 when its database query fails, so a failed
                // lookup is sent as CurrentRevision=0.
                var CurrentRevision = GetCurrentRevision("Module", ModuleID, ModuleGUID);
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"CurrentRevision = {CurrentRevision.ToString()}", LogType.Info);
                var RevisionListURL = $@"{SystemSettingsService.GetCentralServerUrl()}api/action/GetUpdateArchiveDetails?GUID={ModuleID}&IsReleasedOnly=true&CurrentRevision={CurrentRevision.ToString()}&ModuleType=1";
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListURL = {RevisionListURL}", LogType.Info);
                var RevisionListReponse = WebClientService.WebClientGetAPICall(RevisionListURL);
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GetModuleRevisionListResponse = {RevisionListReponse}", LogType.Info);
                var CentralModuleVersionList = !string.IsNullOrEmpty(RevisionListReponse) ? JsonConvert.DeserializeObject<List<RCM_WinSvc.Databases.ModuleVersion>>(RevisionListReponse) : new List<Databases.ModuleVersion>();
                if (CentralModuleVersionList.Count() != 0)
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleVersionList count not equal to 0", LogType.Info);
                    // These are the same per-archive steps as in AppsDownload, but paths come from
                    // the Module folder kind.
                    CentralModuleVersionList.ForEach(f =>
                    {
                        var path = Utility.GetDownloadZIPFilePath(f, "Module");
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Path = {path}", LogType.Info);
                        var storepath = Utility.IxroLinModuleRoot() + path;
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"StorePath = {storepath}", LogType.Info);
                        Utility.CreateDirectoryIfNotExists(storepath);
                        var DownloadURL = $@"{SystemSettingsService.GetCentralServerUrl()}{path}{f.ZipFileName}";
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadUrl = {DownloadURL}", LogType.Info);
                        var DownloadFilePath = storepath + f.ZipFileName;
                        ServiceLogger.WriteToFile(ServiceName, MethodName, $@"DownloadLocalPath = {DownloadFilePath}", LogType.Info);
                        try
                        {
                            if (!IsPlainFileName(f.ZipFileName))
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Invalid file name {f.ZipFileName}", LogType.Warning);
                                // Skips only this archive; the remaining records in the list are
                                // still processed.
                                return;
                            }
                            bool IsDownloadRequired = false;
                            if (System.IO.File.Exists(DownloadFilePath))
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File exist {f.ZipFileName}", LogType.Info);
                                var md5 = Utility.MD5Generator(DownloadFilePath);
                                if (md5 == f.UpdateArchiveMd5)
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 Match for {f.ZipFileName}", LogType.Info);
                                }
                                else
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"MD5 Not Match for {f.ZipFileName}", LogType.Info);
                                    IsDownloadRequired = true;
                                }

                            }
                            else
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File not exist {f.ZipFileName}", LogType.Info);
                                IsDownloadRequired = true;
                            }
                            bool result = false;
                            if (IsDownloadRequired)
                            {
                                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Download File {f.ZipFileName}", LogType.Info);
                                result = WebClientService.WebClientDownloadFile(DownloadURL, DownloadFilePath, f.UpdateArchiveMd5);
                                if (result)
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download Success for {f.ZipFileName}", LogType.Info);
                                }
                                else
                                {
                                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"File Download Failed for {f.ZipFileName}", LogType.Info);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ServiceLogger.WriteToFile(ServiceName, MethodName, f.ZipFileName + " | " + ex.GetExceptionDetails(), LogType.Warning);
                        }

                    });
                }
                else
                {
                    // Reached when the response was null or empty or parsed to an empty list, so
                    // the logged count is 0.
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleVersionList = {CentralModuleVersionList.Count().ToString()}", LogType.Info);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }
        /// <summary>
        /// True only for a non-empty name that is neither . nor .. and that Path.GetFileName
        /// returns unchanged, meaning it has no directory or root part. Example: abc.zip passes,
        /// while sub\abc.zip becomes abc.zip and fails, and ..\x.zip fails the same way.
        /// </summary>
        private static bool IsPlainFileName(string FileName)
        {
            return !string.IsNullOrEmpty(FileName)
                && FileName != "."
                && FileName != ".."
                && System.IO.Path.GetFileName(FileName) == FileName;
        }
        /// <summary>
        /// For Type Module, returns the highest CurrentRevision in ModuleLists for this module ID
        /// and server ModuleGUID. For Apps or any other Type, it returns 0 without a query. No
        /// matching row also gives 0, and any exception is logged and yields 0.
        /// </summary>
        public static long GetCurrentRevision(string Type, string GUID, string ModuleGUID)
        {
            long Revision = 0;
            // Type and GUID are put into the log method name so lines for different modules can be
            // told apart, for example GetCurrentRevisionForModule followed by the ID.
            string MethodName = $@"GetCurrentRevisionFor{Type}-{GUID}";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleGUID = {ModuleGUID}", LogType.Info);
                using (var Context = new Databases.IxroLinModuleEntities())
                {
                    switch (Type)
                    {
                        case "Apps":
                            break;
                        case "Module":
                            {
                                // Descending order followed by the first value picks the largest
                                // revision when several rows match.
                                Revision = Context.ModuleLists.Where(w => w.ModuleId == GUID && w.ModuleGUID == ModuleGUID).OrderByDescending(o => o.CurrentRevision).Select(s => s.CurrentRevision).FirstOrDefault();
                            }
                            break;
                    }
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Revision = {Revision.ToString()}", LogType.Info);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);

            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
            return Revision;
        }
    }
}
