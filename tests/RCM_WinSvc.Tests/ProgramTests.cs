/*
 * Runs the built service twice as a separate dotnet process against one environment and checks
 * what startup and its timers leave behind. It expects one identification row, the full set of
 * configuration rows, repeated SyncRCM calls and no call for the disabled job. It also expects a
 * ServerListener monitor whose id is written to IxroLinModule.config and which receives heart
 * beats.
 */
using Newtonsoft.Json.Linq;
using RCM_WinSvc.Databases;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RCM_WinSvc.Tests
{
    public class ProgramTests
    {
        [DbFact]
        public void StartIdentifiesTheServerRegistersTheListenerAndRunsTheJobsOnTheirTimers()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The seeded identification row for server.test must be reused, so the count stays
                // 1 across both starts. Two jobs run every 1000 ms from the start, while
                // CheckAndRestartPulsarFunction is disabled and must never be called.
                Guid server = Guid.NewGuid();
                env.Add(new ModuleIdentification { GUID = server, ServerAddress = "server.test", IsPrimaryServer = true, CreationDateTime = DateTime.UtcNow },
                    new ModuleConfiguration { ModuleName = "CallSyncRCMAPI", ModuleGUID = server.ToString(), StartInterval = 0, RepeatInterval = 1000, IsEnabled = true },
                    new ModuleConfiguration { ModuleName = "CheckServerListenerOfflineStatus", ModuleGUID = server.ToString(), StartInterval = 0, RepeatInterval = 1000, IsEnabled = true },
                    new ModuleConfiguration { ModuleName = "CheckAndRestartPulsarFunction", ModuleGUID = server.ToString(), StartInterval = 0, RepeatInterval = 1000, IsEnabled = false });

                for (int start = 0; start < 2; start++)
                {
                    // Each start waits up to 100 × 200 ms for SyncRCM to reach two calls per start
                    // so far (2, then 4). It then sends SIGTERM through kill and expects a clean
                    // exit with code 0 within 15 s.
                    Process service = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(TestEnvironment.Bin, "RCM_WinSvc.dll")) { RedirectStandardOutput = true });
                    for (int wait = 0; wait < 100 && env.Calls("SyncRCM").Length < 2 * (start + 1); wait++)
                    {
                        Thread.Sleep(200);
                    }
                    Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
                    Assert.True(service.WaitForExit(15000));
                    Assert.Equal(0, service.ExitCode);
                }

                Assert.Equal(1, env.Db(db => db.ModuleIdentifications.Count()));
                // Startup is expected to bring this server's configuration to 10 rows, 3 of them
                // seeded here.
                Assert.Equal(10, env.Db(db => db.ModuleConfigurations.Count(c => c.ModuleGUID == server.ToString())));
                Assert.True(env.Calls("SyncRCM").Length >= 4);
                Assert.Empty(env.Calls("PulsarFunctionCheck"));
                ServiceMonitorList listener = env.Db(db => db.ServiceMonitorLists.Single(s => s.ServiceName == "ServerListener"));
                Assert.Equal(server, listener.ModuleGUID);
                // The config file stores the listener's ServiceId in upper case.
                Assert.Equal(listener.ServiceId.ToString().ToUpper(), (string)JObject.Parse(File.ReadAllText(Path.Combine(TestEnvironment.Bin, "IxroLinModule.config")))["ServerListenerServiceMonitorId"]);
                Assert.True(env.Db(db => db.ServiceHeartBeatLogs.Count(l => l.ServiceMonitorId == listener.ServiceId)) >= 2);
            }
        }
    }
}
