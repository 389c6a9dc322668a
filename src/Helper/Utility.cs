using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RCM_WinSvc.Databases;
using RCM_WinSvc.Enums;
using RCM_WinSvc.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RCM_WinSvc.Helper
{
    public static class Utility
    {
        /// <summary>
        /// The local config: a JSON object of string settings beside the program. The keys are
        /// the IxroLinModuleConfig member names and the ids the service stores for itself.
        /// </summary>
        static readonly string ConfigFilePath = Path.Combine(AppContext.BaseDirectory, "IxroLinModule.config");
        static readonly object ConfigLock = new object();

        public static string ConvertModelToString(object model, bool IsIndented = false)
        {
            return JsonConvert.SerializeObject(model, IsIndented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }

        public static string Serialize(this object model)
        {
            return ConvertModelToString(model);
        }

        public static string GetExceptionDetails(this Exception ex)
        {
            return ex.ToString();
        }

        /// <summary>
        /// The module ID of an IxroLinModuleEnum value, kept in the SystemSettings row named after
        /// the member.
        /// </summary>
        public static string GetIxroLinModuleGUID(int Type)
        {
            return SystemSettingsService.GetSystemSetting(((IxroLinModuleEnum)Type).ToString());
        }

        /// <summary>
        /// The monitor id of this service's own module row on this server, or Guid.Empty.
        /// </summary>
        public static Guid GetThisServiceId()
        {
            string ModuleGUID = ThisServerModuleGUID();
            string RCMWinSvcGUID = GetIxroLinModuleGUID((int)IxroLinModuleEnum.RCMWinSvc);
            using (IxroLinModuleEntities Context = new IxroLinModuleEntities())
            {
                return Context.ModuleLists.Where(w => w.ModuleGUID == ModuleGUID && w.ModuleId == RCMWinSvcGUID).Select(s => s.ServiceMonitorId).FirstOrDefault() ?? Guid.Empty;
            }
        }

        public static string ThisServerModuleGUID()
        {
            return IdentificationService.GetModuleGUID().GUID.ToString();
        }

        public static string GetServerIdentification(string Key)
        {
            return SystemSettingsService.GetSystemSetting(Key);
        }

        public static string GetIxroLinModuleURL()
        {
            return GetIxroLinModuleConfig(IxroLinModuleConfig.IxroLinModuleURL.ToString());
        }

        public static string GetIxroLinModuleConfig(string Key)
        {
            lock (ConfigLock)
            {
                return JObject.Parse(File.ReadAllText(ConfigFilePath))[Key]?.ToString();
            }
        }

        public static bool UpdateIxroLinModuleConfig(string Key, string Value)
        {
            try
            {
                lock (ConfigLock)
                {
                    JObject config = JObject.Parse(File.ReadAllText(ConfigFilePath));
                    config[Key] = Value;
                    File.WriteAllText(ConfigFilePath, config.ToString());
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetIPAddress()
        {
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            return (address ?? IPAddress.Loopback).ToString();
        }

        /// <summary>
        /// The module root: the program's own folder, ending in a separator.
        /// </summary>
        public static string IxroLinModuleRoot()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// The folder of an archive, relative and ending in '/': the same under the module root
        /// and after the central server URL.
        /// </summary>
        public static string GetDownloadZIPFilePath(ModuleVersion Version, string Type)
        {
            return $@"UpdateZIP/{Type}/{Version.ModuleId}/{Version.Revision}/";
        }

        public static void CreateDirectoryIfNotExists(string Path)
        {
            Directory.CreateDirectory(Path);
        }

        public static string MD5Generator(string FilePath)
        {
            using (FileStream stream = File.OpenRead(FilePath))
            {
                return Convert.ToHexStringLower(MD5.HashData(stream));
            }
        }

        /// <summary>
        /// For alert text: 1800000 gives "30 minutes", 5400000 "1 hour 30 minutes".
        /// </summary>
        public static string HumanReadableTimespan(long Milliseconds)
        {
            TimeSpan span = TimeSpan.FromMilliseconds(Milliseconds);
            List<string> parts = new List<string>();
            foreach (var (value, unit) in new[] { (span.Days, "day"), (span.Hours, "hour"), (span.Minutes, "minute"), (span.Seconds, "second") })
            {
                if (value > 0) parts.Add($@"{value} {unit}{(value == 1 ? "" : "s")}");
            }
            return parts.Count == 0 ? $@"{Milliseconds} milliseconds" : string.Join(" ", parts);
        }
    }
}
