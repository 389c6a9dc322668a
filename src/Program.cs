/*
 * Runs the service as a console process. It resolves this server's module GUID once, registers the
 * server listener monitor, then schedules ten recurring jobs, each on its own timer set by a
 * ModuleConfigurations row unless that row disables it. Timers stay referenced in a static list
 * while the main thread waits on an event that SIGINT or SIGTERM sets; then the timers are
 * disposed and a stop line is logged.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Loggers;
using RCM_WinSvc.Services;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace RCM_WinSvc
{
    /// <summary>
    /// Starts the service: identifies this server, registers the server listener monitor, then
    /// runs each job on its own timer until Ctrl+C or SIGTERM.
    /// </summary>
    public class Program
    {
        static string ServiceName = "Program";
        /// <summary>
        /// Keeping the timers referenced here prevents their collection; an unreferenced
        /// System.Threading.Timer can be garbage collected and stop firing.
        /// </summary>
        static readonly List<Timer> Timers = new List<Timer>();

        public static void Main(string[] args)
        {
            ServiceLogger.WriteToFile(ServiceName, "Main", "Start", LogType.Info);
            string ModuleGUID = Utility.ThisServerModuleGUID();
            MonitoringService.RegisterServerListener();

            // Defaults in milliseconds, used only to seed a missing configuration row: 60000 is
            // one minute, 300000 five minutes, 3600000 one hour.
            Schedule("SendRCMHeartBeatToLocal", ModuleGUID, 60000, interval => HeartBeatService.SendRCMHeartBeatToLocal(ModuleGUID));
            // The job receives the configured RepeatInterval, which may differ from the 300000
            // default.
            Schedule("ServiceMonitoring", ModuleGUID, 300000, interval => MonitoringService.ServiceMonitoring(interval));
            Schedule("CheckServerListenerOfflineStatus", ModuleGUID, 60000, interval =>
            {
                MonitoringService.CheckServerListenerOfflineStatus();
                // Each read of this property makes a new GET to the central server URL, so the
                // listener heartbeat is sent only while that call succeeds.
                if (ConfigurationService.IsCentralServerListenerAlive)
                {
                    HeartBeatService.SendHeartBeatToLocal(Utility.GetIxroLinModuleConfig("ServerListenerServiceMonitorId"));
                }
            });
            Schedule("ModuleDownload", ModuleGUID, 3600000, interval => DownloadService.ModuleDownload(ModuleGUID));
            Schedule("AppsDownload", ModuleGUID, 3600000, interval => DownloadService.AppsDownload(ModuleGUID));
            Schedule("AddServiceMonitorIdForModuleIfNull", ModuleGUID, 300000, interval => MiscellaneousService.AddServiceMonitorIdForModuleIfNull(ModuleGUID));
            Schedule("UpdateServiceMonitorIsUsingRCMAPI", ModuleGUID, 300000, interval => MiscellaneousService.UpdateServiceMonitorIsUsingRCMAPI(ModuleGUID));
            Schedule("CheckAndRestartPulsarFunction", ModuleGUID, 300000, interval => MiscellaneousService.CheckAndRestartPulsarFunction(ModuleGUID));
            Schedule("CheckServerBackhaul", ModuleGUID, 300000, interval => MiscellaneousService.CheckServerBackhaul(ModuleGUID));
            Schedule("CallSyncRCMAPI", ModuleGUID, 300000, interval => MiscellaneousService.CallSyncRCMAPI(ModuleGUID));

            ManualResetEventSlim stop = new ManualResetEventSlim();
            // Setting Cancel stops the default process termination, so Main can go on to dispose
            // the timers and log the stop.
            Action<PosixSignalContext> stopOnSignal = context => { context.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, stopOnSignal))
            using (PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stopOnSignal))
            {
                Console.WriteLine($@"RCM_WinSvc running for ModuleGUID {ModuleGUID}; Ctrl+C to stop.");
                stop.Wait();
            }
            Timers.ForEach(timer => timer.Dispose());
            ServiceLogger.WriteToFile(ServiceName, "Main", "Stopped", LogType.Complete);
        }

        /// <summary>
        /// Starts a job's timer with the delay, interval and switch of its ModuleConfigurations
        /// row (created with the default interval when missing). A pass is skipped while the
        /// previous one still runs.
        /// </summary>
        static void Schedule(string JobName, string ModuleGUID, long DefaultInterval, Action<long> Job)
        {
            ModuleConfiguration configuration = ModuleConfigurationService.GetModuleConfiguration(new ModuleConfiguration
            {
                ModuleName = JobName,
                ModuleGUID = ModuleGUID,
                StartInterval = DefaultInterval,
                RepeatInterval = DefaultInterval,
                IsEnabled = true
            });
            ServiceLogger.WriteToFile(ServiceName, JobName, $@"IsEnabled = {configuration.IsEnabled}, StartInterval = {configuration.StartInterval}, RepeatInterval = {configuration.RepeatInterval}", LogType.Info);
            // Configuration is read only once here, so enabling a job or changing its intervals
            // takes effect only after a restart.
            if (!configuration.IsEnabled)
            {
                return;
            }
            // One lock object per job: passes of the same job never overlap, while different jobs
            // do not block each other.
            object running = new object();
            Timers.Add(new Timer(state =>
            {
                // TryEnter does not wait: with RepeatInterval 60000 and a pass taking 90 s, the
                // tick at 60 s returns at once and the next pass starts at 120 s.
                if (!Monitor.TryEnter(running))
                {
                    return;
                }
                try
                {
                    Job(configuration.RepeatInterval);
                }
                finally
                {
                    // Released in finally so an exception from Job does not leave the job locked;
                    // the exception itself is not caught here.
                    Monitor.Exit(running);
                }
            }, null, configuration.StartInterval, configuration.RepeatInterval));
        }
    }
}
