/*
 * Names the configuration entries a module has: URL, database connection, proxy.
 */
namespace RCM_WinSvc.Enums
{
    public enum IxroLinModuleConfig
    {
        IxroLinModuleURL,
        DBConnectionString,
        ProxyServerSettings
    }
}
