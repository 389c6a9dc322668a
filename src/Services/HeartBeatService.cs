/*
 * Records heartbeats in the local database. Each method finds a row in ServiceMonitorLists and
 * stamps LastHeartBeat and UpdatedDateTIme with the current UTC time. It also adds a
 * ServiceHeartBeatLog row copying that heartbeat, and one SaveChanges call writes both.
 * SendRCMHeartBeatToLocal finds the monitor through the ModuleLists row pairing this server's
 * ModuleGUID with the RCMWinSvc module ID, while SendHeartBeatToLocal takes the monitor ID
 * directly as a GUID string. Errors are logged and not rethrown.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Enums;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using System;
using System.Data.Entity;
using System.Linq;

namespace RCM_WinSvc.Services
{
    public class HeartBeatService
    {
        static string ServiceName = "HeartBeatService";
        /// <summary>
        /// Updates the heartbeat for the service monitor tied to this server's module row whose ID
        /// is the RCMWinSvc module ID.
        /// </summary>
        public static void SendRCMHeartBeatToLocal(string ModuleGUID)
        {
            string MethodName = "SendRCMHeartBeatToLocal";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);

                using (var Context = new IxroLinModuleEntities())
                {
                    string RCMWinSvcGUID = Utility.GetIxroLinModuleGUID((int)IxroLinModuleEnum.RCMWinSvc);
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ModuleGUID = {ModuleGUID}", LogType.Info);
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"RCMWinSvcGUID = {RCMWinSvcGUID}", LogType.Info);
                    // Gives Guid.Empty both when the ModuleLists row has no monitor ID and when no
                    // row matches, so the next query then searches for an empty ServiceId.
                    var ServiceMonitorId = Context.ModuleLists.Where(w => w.ModuleGUID == ModuleGUID && w.ModuleId == RCMWinSvcGUID).Select(s => s.ServiceMonitorId.HasValue ? s.ServiceMonitorId.Value : (Guid.Empty)).FirstOrDefault();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ServiceMonitorId = {ServiceMonitorId.ToString()}", LogType.Info);
                    // With no matching monitor, ServiceMonitor is null, so the assignment below
                    // throws and the catch logs an Error; nothing is saved.
                    var ServiceMonitor = Context.ServiceMonitorLists.Where(w => w.ServiceId == ServiceMonitorId).FirstOrDefault();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ServiceMonitor = {Utility.ConvertModelToString(ServiceMonitor)}", LogType.Info);
                    ServiceMonitor.LastHeartBeat = DateTime.UtcNow;
                    ServiceMonitor.UpdatedDateTIme = DateTime.UtcNow;
                    // Setting the state to Modified marks every property as changed, so all
                    // columns of the monitor row are written, not only the two timestamps.
                    Context.Entry(ServiceMonitor).State = System.Data.Entity.EntityState.Modified;
                    Databases.ServiceHeartBeatLog objLog = new ServiceHeartBeatLog();
                    objLog.RowId = Guid.NewGuid();
                    objLog.ServiceMonitorId = ServiceMonitorId;
                    objLog.ServiceName = ServiceMonitor.ServiceName;
                    // Copies the stamped value so the log row and the monitor share one heartbeat
                    // time; CreatedDateTime is read from the clock separately and can differ
                    // slightly.
                    objLog.LastHeartBeat = ServiceMonitor.LastHeartBeat;
                    objLog.CreatedDateTime = DateTime.UtcNow;
                    // Each new log row starts with both central-server flags set to false.
                    objLog.CanConnectToCentralServer = false;
                    objLog.IsUpdatedToCentralServer = false;
                    Context.ServiceHeartBeatLogs.Add(objLog);
                    Context.SaveChanges();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, "Updated RCMWinSvc Last Heartbeat.", LogType.Info);


                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }
        /// <summary>
        /// Does the same update as SendRCMHeartBeatToLocal, but the caller supplies the monitor ID.
        /// A string that is not in GUID format makes the Guid constructor throw, and the catch logs
        /// it without touching the database.
        /// </summary>
        public static void SendHeartBeatToLocal(string GUID)
        {
            string MethodName = "SendHeartBeatToLocal";
            try
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Start", LogType.Info);

                using (var Context = new IxroLinModuleEntities())
                {
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"GUID = {GUID}", LogType.Info);
                    var ServiceMonitorId = new Guid(GUID);
                    var ServiceMonitor = Context.ServiceMonitorLists.Where(w => w.ServiceId == ServiceMonitorId).FirstOrDefault();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"ServiceMonitor = {Utility.ConvertModelToString(ServiceMonitor)}", LogType.Info);
                    ServiceMonitor.LastHeartBeat = DateTime.UtcNow;
                    ServiceMonitor.UpdatedDateTIme = DateTime.UtcNow;
                    Context.Entry(ServiceMonitor).State = EntityState.Modified;
                    Databases.ServiceHeartBeatLog objLog = new ServiceHeartBeatLog();
                    objLog.RowId = Guid.NewGuid();
                    objLog.ServiceMonitorId = ServiceMonitorId;
                    objLog.ServiceName = ServiceMonitor.ServiceName;
                    objLog.LastHeartBeat = ServiceMonitor.LastHeartBeat;
                    objLog.CreatedDateTime = DateTime.UtcNow;
                    objLog.CanConnectToCentralServer = false;
                    objLog.IsUpdatedToCentralServer = false;
                    Context.ServiceHeartBeatLogs.Add(objLog);
                    Context.SaveChanges();
                    ServiceLogger.WriteToFile(ServiceName, MethodName, $@"Updated {GUID} Last Heartbeat.", LogType.Info);
                }
                ServiceLogger.WriteToFile(ServiceName, MethodName, "Completed", LogType.Complete);
            }
            catch (Exception ex)
            {
                ServiceLogger.WriteToFile(ServiceName, MethodName, ex.GetExceptionDetails(), LogType.Error);
            }
        }
    }
}
