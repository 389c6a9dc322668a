/*
 * Identifies this server. GetIxroLinModuleSiteIPAddress reads the first binding of the IIS site
 * named IxroLinModule from applicationhost.config. GetModuleGUID uses that address, or the machine
 * IP from Utility.GetIPAddress as a fallback, to find this server's ModuleIdentification row, and
 * creates one with a new GUID when neither address matches. The first row ever created is marked
 * as the primary server. Both methods log exceptions instead of throwing.
 */
using Microsoft.Web.Administration;
using RCM_WinSvc.Databases;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using System;
using System.Linq;


namespace RCM_WinSvc.Services
{
    public class IdentificationService
    {
        static string ServiceName = "IdentificationdService";
        public static string GetIxroLinModuleSiteIPAddress(bool IsGetFullAddress = false)
        {
            string MethodName = "GetIxroLinModuleSiteIPAddress";
            string result = string.Empty;
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);
                string SiteName = "IxroLinModule";
                using (ServerManager IISManager = new ServerManager(@"%windir%\system32\inetsrv\config\applicationhost.config"))
                {
                    //now check if the Web Site Exists already
                    var site = IISManager.Sites.FirstOrDefault(s => s.Name == SiteName);
                    // A site with no bindings makes ElementAt(0) throw below; the catch logs it
                    // and the method returns whatever result held at that point.
                    if (site != null)
                    {
                        if (IsGetFullAddress)
                        {
                            var IISUrl = site.Bindings.ElementAt(0).Protocol + "://";
                            var domain = site.Bindings.ElementAt(0).EndPoint.Address.ToString();
                            if (domain == "0.0.0.0") { domain = site.Bindings.ElementAt(0).Host; }
                            result = IISUrl + domain;
                            // Ports 80 and 443 are the HTTP and HTTPS defaults, so they are left
                            // out of the URL.
                            var port = (site.Bindings.ElementAt(0).EndPoint.Port != 80 && site.Bindings.ElementAt(0).EndPoint.Port != 443) ? $":{site.Bindings.ElementAt(0).EndPoint.Port.ToString()}/" : "/";
                            result += port;
                        }
                        else
                        {
                            result = site.Bindings.ElementAt(0).EndPoint.Address.ToString();
                            if (result == "0.0.0.0") { result = site.Bindings.ElementAt(0).Host; }
                        }
                    }
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"IP Address = {result}", LogType.Info);
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                // result keeps its value from before the failure, which is empty, or partial if
                // the failure came after the protocol and host were set.
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Catch = {Utility.ConvertModelToString(ex)}", LogType.Error);
            }
            return result;
        }
        /// <summary>
        /// Looks up by the site binding address first, then by the machine IP, and inserts a new
        /// row only when both miss. It returns null if the lookup fails before a row is found.
        /// </summary>
        public static ModuleIdentification GetModuleGUID()
        {
            string MethodName = "GetModuleGUID";            
            ModuleIdentification ThisServerModuleGUID = null;
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);
                string ServerAddress = GetIxroLinModuleSiteIPAddress(false);
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Serverddress = {ServerAddress}", LogType.Info);
                string IPAddress = Utility.GetIPAddress();
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"IPAddress = {IPAddress}", LogType.Info);
                using (IxroLinModuleEntities Context = new IxroLinModuleEntities())
                {
                    // The count is taken before any insert, so RowCount == 0 means this server
                    // adds the table's first row, which becomes primary.
                    long RowCount = Context.ModuleIdentifications.Count();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"RowCount = {RowCount.ToString()}", LogType.Info);
                    ThisServerModuleGUID = Context.ModuleIdentifications.Where(w => w.ServerAddress == ServerAddress).FirstOrDefault();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ThisServerModuleGUID = {Utility.ConvertModelToString(ThisServerModuleGUID)}", LogType.Info);
                    if (ThisServerModuleGUID == null)
                    {
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "CHeck with IP Address", LogType.Info);
                        ThisServerModuleGUID = Context.ModuleIdentifications.Where(w => w.ServerAddress == IPAddress).FirstOrDefault();
                    }
                    if (ThisServerModuleGUID == null)
                    {
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "Not exist create new one", LogType.Info);
                        ModuleIdentification objNew = new ModuleIdentification();
                        objNew.GUID = Guid.NewGuid();
                        // Stores the site address when IIS gave one and the machine IP otherwise,
                        // which is the value the matching query finds on later runs.
                        objNew.ServerAddress = !string.IsNullOrEmpty(ServerAddress) ? ServerAddress : IPAddress;
                        if (RowCount == 0)
                        {
                            objNew.IsPrimaryServer = true;
                        }
                        else
                        {
                            objNew.IsPrimaryServer = false;
                        }
                        objNew.CreationDateTime = DateTime.UtcNow;
                        Context.ModuleIdentifications.Add(objNew);
                        // The new row is saved before being returned, so its GUID is already
                        // stored when callers use it.
                        Context.SaveChanges();
                        ThisServerModuleGUID = objNew;
                        ServiceLogger.WriteToFile(ServiceName, MethodName, "Finish Create", LogType.Info);
                    }
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Catch Ex = {Utility.ConvertModelToString(ex)}", LogType.Error);
            }
            return ThisServerModuleGUID;
        }
    }
}
