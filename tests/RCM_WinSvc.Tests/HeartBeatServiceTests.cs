/*
 * Tests the two heart-beat paths of HeartBeatService. One finds this service's own monitor through
 * the module list; the other is given a monitor id directly. Both are expected to stamp
 * LastHeartBeat on the monitor and write exactly one ServiceHeartBeatLog row.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Services;
using System;
using System.Linq;
using Xunit;

namespace RCM_WinSvc.Tests
{
    public class HeartBeatServiceTests
    {
        [DbFact]
        public void SendRCMHeartBeatToLocalUpdatesThisServicesOwnMonitor()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                string server = Utility.ThisServerModuleGUID();
                // Both monitors start a day stale. The module ids follow the id-<name> settings
                // that TestEnvironment writes, so the service has to choose its monitor by the
                // RCMWinSvc module id.
                ServiceMonitorList own = env.AddMonitor("RCMWinSvc", 2, DateTime.UtcNow.AddDays(-1));
                ServiceMonitorList other = env.AddMonitor("Other", 2, DateTime.UtcNow.AddDays(-1));
                env.Add(new ModuleList { ModuleGUID = server, ModuleId = "id-RCMWinSvc", ServiceMonitorId = own.ServiceId },
                    new ModuleList { ModuleGUID = server, ModuleId = "id-Pulsar", ServiceMonitorId = other.ServiceId });

                HeartBeatService.SendRCMHeartBeatToLocal(server);

                // A fresh LastHeartBeat together with a single log row that points at the own
                // monitor shows the other monitor was left alone.
                Assert.True(env.Db(db => db.ServiceMonitorLists.Single(s => s.ServiceId == own.ServiceId).LastHeartBeat) > DateTime.UtcNow.AddMinutes(-1));
                Assert.Equal(own.ServiceId, env.Db(db => db.ServiceHeartBeatLogs.Single()).ServiceMonitorId);
            }
        }

        [DbFact]
        public void SendHeartBeatToLocalWritesALogRowForTheMonitorId()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                ServiceMonitorList monitor = env.AddMonitor("ServerListener", 4, DateTime.UtcNow.AddDays(-1));

                HeartBeatService.SendHeartBeatToLocal(monitor.ServiceId.ToString());

                ServiceHeartBeatLog log = env.Db(db => db.ServiceHeartBeatLogs.Single());
                Assert.Equal(monitor.ServiceId, log.ServiceMonitorId);
                Assert.Equal("ServerListener", log.ServiceName);
                // The log row and the monitor must carry the same timestamp value.
                Assert.Equal(log.LastHeartBeat, env.Db(db => db.ServiceMonitorLists.Single()).LastHeartBeat);
            }
        }
    }
}
