namespace RCM_WinSvc.Services
{
    public class ConfigurationService
    {
        /// <summary>
        /// Whether the central server answers now; asked again on each read.
        /// </summary>
        public static bool IsCentralServerListenerAlive
        {
            get { return WebClientService.CanConnectToCentralServer(SystemSettingsService.GetCentralServerUrl()); }
        }
    }
}
