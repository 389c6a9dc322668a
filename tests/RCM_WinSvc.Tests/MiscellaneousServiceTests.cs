/*
 * Tests MiscellaneousService's checks that call the local RCM and RCCP APIs or update monitor
 * rows. Calls are verified through calls.log via env.Calls, and rows through env.Db. Both API
 * settings point at the same local URL, so the logged path alone tells the calls apart.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Services;
using System;
using System.Linq;
using Xunit;

namespace RCM_WinSvc.Tests
{
    public class MiscellaneousServiceTests
    {
        [DbFact]
        public void AddServiceMonitorIdForModuleIfNullCallsTheModuleApiOnlyWhenAnIdIsMissing()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // While every module row of this server has a ServiceMonitorId, the check must
                // make no call.
                env.Add(new ModuleList { ModuleGUID = "this", ModuleId = "id-Pulsar", ServiceMonitorId = Guid.NewGuid() });
                MiscellaneousService.AddServiceMonitorIdForModuleIfNull("this");
                Assert.Empty(env.Calls("AddServiceMonitorIdForModuleIfNull"));

                // Adding a row with no ServiceMonitorId must lead to exactly one call with
                // UpdateProjectType=true.
                env.Add(new ModuleList { ModuleGUID = "this", ModuleId = "id-Scheduler" });
                MiscellaneousService.AddServiceMonitorIdForModuleIfNull("this");
                Assert.Single(env.Calls("GET /api/action/AddServiceMonitorIdForModuleIfNull?UpdateProjectType=true"));
            }
        }

        [DbFact]
        public void UpdateServiceMonitorIsUsingRCMAPIMarksServiceBoardMonitorsOnly()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // Of two monitors linked through module rows, only the one whose module id maps to
                // ServiceBoard must get IsUsingRCMHBAPI set.
                ServiceMonitorList board = env.AddMonitor("ServiceBoard", 2, DateTime.UtcNow);
                ServiceMonitorList other = env.AddMonitor("Scheduler", 2, DateTime.UtcNow);
                env.Add(new ModuleList { ModuleGUID = "this", ModuleId = "id-ServiceBoard", ServiceMonitorId = board.ServiceId },
                    new ModuleList { ModuleGUID = "this", ModuleId = "id-Scheduler", ServiceMonitorId = other.ServiceId });

                MiscellaneousService.UpdateServiceMonitorIsUsingRCMAPI("this");

                Assert.True(env.Db(db => db.ServiceMonitorLists.Single(s => s.ServiceId == board.ServiceId).IsUsingRCMHBAPI));
                Assert.False(env.Db(db => db.ServiceMonitorLists.Single(s => s.ServiceId == other.ServiceId).IsUsingRCMHBAPI));
            }
        }

        [DbFact]
        public void CheckAndRestartPulsarFunctionCallsTheRccpApi()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                MiscellaneousService.CheckAndRestartPulsarFunction("this");
                Assert.Single(env.Calls("GET /api/action/PulsarFunctionCheck"));
            }
        }

        [DbFact]
        public void CheckServerBackhaulStartsItOnlyWhenInstalledAndNotRunning()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // With no installed Pulsar row, nothing may be started.
                MiscellaneousService.CheckServerBackhaul("this");
                Assert.Empty(env.Calls("StartBackhaul"));

                // Once Pulsar is installed, two checks still log one StartBackhaul call, so the
                // test expects the second check not to start it again.
                env.Add(new ModuleList { ModuleGUID = "this", ModuleId = "id-Pulsar", IsInstalled = true });
                MiscellaneousService.CheckServerBackhaul("this");
                MiscellaneousService.CheckServerBackhaul("this");
                Assert.Single(env.Calls("GET /api/action/StartBackhaul"));
            }
        }

        [DbFact]
        public void CallSyncRCMAPICallsTheRcmApi()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The logged path alone confirms the sync call reached the RCM API.
                MiscellaneousService.CallSyncRCMAPI("this");
                Assert.Single(env.Calls("GET /api/action/SyncRCM"));
            }
        }
    }
}
