/*
 * Tests the monitoring loop over service monitors and the Server Listener check. Monitors are
 * seeded by env.AddMonitor with heart beats two hours old; the website ones get a URL on the local
 * server plus an expected reply or a JSONPath. Both checks keep state across calls, so the tests
 * call them repeatedly and count the alert lines in calls.log after each step.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Services;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RCM_WinSvc.Tests
{
    public class MonitoringServiceTests
    {
        [DbFact]
        public void ServiceMonitoringAlertsOnceWhenOfflineOnceWhenBackAndRecordsWebsiteHeartbeats()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The raw monitor fetches raw.txt and must read UP. The JSON monitor fetches
                // status.json and applies the JSONPath with #ServiceName# standing for its own
                // name.
                File.WriteAllText(Path.Combine(env.DataFolder, "raw.txt"), "UP");
                ServiceMonitorList worker = env.AddMonitor("Worker", 2, DateTime.UtcNow.AddHours(-2));
                ServiceMonitorList raw = env.AddMonitor("Raw", 1, DateTime.UtcNow.AddHours(-2), m => { m.ServiceUrl = env.Url + "raw.txt"; m.OnlineRespondValue = "UP"; });
                ServiceMonitorList json = env.AddMonitor("LHB-Flink", 1, DateTime.UtcNow.AddHours(-2), m =>
                {
                    m.ServiceUrl = env.Url + "status.json";
                    m.OnlineRespondValue = "RUNNING";
                    m.JsonPathSyntax = "$.jobs[?(@.name == '#ServiceName#')].state";
                });

                // After two rounds at 60000 ms, the Worker's offline text appears twice and its
                // DownCount is 2. The message states the interval as 1 minute, and each website
                // monitor that answers as expected logs one heart beat per round.
                MonitoringService.ServiceMonitoring(60000);
                MonitoringService.ServiceMonitoring(60000);

                Assert.Equal(2, env.Calls("Test Server Worker (server.test) is currently offline").Length);
                Assert.Contains("The interval to check Service Monitor status is 1 minute", env.Calls("offline")[0]);
                Assert.Equal(2, env.Db(db => db.ServiceMonitorLists.Single(s => s.ServiceId == worker.ServiceId).DownCount));
                Assert.Equal(2, env.Db(db => db.ServiceHeartBeatLogs.Count(l => l.ServiceMonitorId == raw.ServiceId)));
                Assert.Equal(2, env.Db(db => db.ServiceHeartBeatLogs.Count(l => l.ServiceMonitorId == json.ServiceId)));

                // A fresh LastHeartBeat brings the Worker back, so the next round must log the
                // back-online text and reset DownCount to 0.
                env.Db(db =>
                {
                    db.ServiceMonitorLists.Single(s => s.ServiceId == worker.ServiceId).LastHeartBeat = DateTime.UtcNow;
                    return db.SaveChanges();
                });
                MonitoringService.ServiceMonitoring(60000);

                Assert.Equal(2, env.Calls("Test Server Worker (server.test) is back online.").Length);
                // Four sendMessage lines in all cover the offline and back-online alerts together.
                Assert.Equal(4, env.Calls("Message/sendMessage").Length);
                Assert.Equal(0, env.Db(db => db.ServiceMonitorLists.Single(s => s.ServiceId == worker.ServiceId).DownCount));
            }
        }

        [Fact]
        public void EvaluateModuleStatusReadsObjectAndArrayPayloadsThroughThePath()
        {
            // The filter selects the job whose name equals the service name put in for
            // #ServiceName#, and the result is true only when that job's state equals the expected
            // value.
            string path = "$.jobs[?(@.name == '#ServiceName#')].state";
            string payload = "{ 'jobs': [ { 'name': 'LHB-Flink', 'state': 'RUNNING' }, { 'name': 'Other', 'state': 'FAILED' } ] }";

            Assert.True(MonitoringService.EvaluateModuleStatus(path, payload, "LHB-Flink", "RUNNING"));
            Assert.False(MonitoringService.EvaluateModuleStatus(path, payload, "LHB-Flink", "FAILED"));
            Assert.True(MonitoringService.EvaluateModuleStatus(path, "{ 'jobs': [ { 'name': 'LOG-Flink', 'state': 'RUNNING' } ] }", "LOG-Flink", "RUNNING"));
            Assert.False(MonitoringService.EvaluateModuleStatus(path, "{ 'jobs': [ { 'name': 'LOG-Flink', 'state': 'FAILED' } ] }", "LOG-Flink", "RUNNING"));
            // A payload whose root is an array works with a path starting at $[...]. A name that
            // matches no job gives false, and a null payload gives false rather than throwing.
            Assert.True(MonitoringService.EvaluateModuleStatus("$[?(@.name == '#ServiceName#')].state", "[ { 'name': 'LHB-Flink', 'state': 'RUNNING' } ]", "LHB-Flink", "RUNNING"));
            Assert.False(MonitoringService.EvaluateModuleStatus("$[?(@.name == '#ServiceName#')].state", "[ { 'name': 'Other', 'state': 'RUNNING' } ]", "LHB-Flink", "RUNNING"));
            Assert.False(MonitoringService.EvaluateModuleStatus(path, null, "LHB-Flink", "RUNNING"));
        }

        [DbFact]
        public void CheckServerListenerOfflineStatusAlertsOnTheFifthFailedCheckOnlyThenWhenBack()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The first check runs against the working central server. CentralServerUrl is
                // then pointed at a loopback port where no reply is expected, and four failing
                // checks must still send nothing.
                MonitoringService.CheckServerListenerOfflineStatus();
                env.Setting("CentralServerUrl", "http://127.0.0.1:1/");
                for (int check = 1; check <= 4; check++)
                {
                    MonitoringService.CheckServerListenerOfflineStatus();
                }
                Assert.Empty(env.Calls("Server Listener"));

                // Per the test name, the alert comes on the fifth failing check only, and two
                // offline lines are expected after the fifth and sixth checks.
                MonitoringService.CheckServerListenerOfflineStatus();
                MonitoringService.CheckServerListenerOfflineStatus();
                Assert.Equal(2, env.Calls("Test Server Server Listener is currently offline").Length);

                // Restoring the URL makes the checks succeed again, and two back-online lines are
                // expected after two successful checks.
                env.Setting("CentralServerUrl", env.Url);
                MonitoringService.CheckServerListenerOfflineStatus();
                MonitoringService.CheckServerListenerOfflineStatus();
                Assert.Equal(2, env.Calls("Test Server Server Listener is back online.").Length);
            }
        }
    }
}
