/*
 * Looks up settings in the SystemSettings table by name; the named getters are fixed-name
 * shortcuts over one query.
 */
using RCM_WinSvc.Databases;
using System.Linq;

namespace RCM_WinSvc.Services
{
    /// <summary>
    /// Reads settings from the SystemSettings table. The central, RCM and RCCP URLs end in '/',
    /// the data manager URL does not.
    /// </summary>
    public class SystemSettingsService
    {
        /// <summary>
        /// Each call opens a new context and so rereads the config file; no value is cached. A
        /// missing name returns null, and duplicate names return whichever row the query yields
        /// first, as there is no ordering.
        /// </summary>
        public static string GetSystemSetting(string SettingName)
        {
            using (IxroLinModuleEntities Context = new IxroLinModuleEntities())
            {
                return Context.SystemSettings.Where(w => w.SettingName == SettingName).Select(s => s.SettingValue).FirstOrDefault();
            }
        }

        public static string GetCentralServerUrl()
        {
            return GetSystemSetting("CentralServerUrl");
        }

        public static string GetDataManagerUrl()
        {
            return GetSystemSetting("DataManagerUrl");
        }

        public static string GetLocalRCMUrl()
        {
            return GetSystemSetting("LocalRCMUrl");
        }

        public static string GetLocalRCCPUrl()
        {
            return GetSystemSetting("LocalRCCPUrl");
        }

        public static string GetDefaultSendMessageChannelDetails()
        {
            return GetSystemSetting("DefaultSendMessageChannelDetails");
        }
    }
}
