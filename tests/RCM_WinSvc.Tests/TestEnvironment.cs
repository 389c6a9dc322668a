/*
 * Each database test creates one TestEnvironment in a using block: setup happens in the
 * constructor and Dispose tears it down. In between, the helpers reach the database through
 * IxroLinModuleEntities, which finds it through the config file the constructor wrote. The config
 * file, the program folder's UpdateZIP, windir and the SQLite pools are process-wide, so test
 * parallelization is switched off for the whole assembly.
 */
using Newtonsoft.Json.Linq;
using RCM_WinSvc.Databases;
using RCM_WinSvc.Helper;
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RCM_WinSvc.Tests
{
    /// <summary>
    /// A test that reaches the database; skipped where System.Data.SQLite has no native part.
    /// </summary>
    public class DbFactAttribute : FactAttribute
    {
        public DbFactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                Skip = "System.Data.SQLite ships its native part for x86-64 only";
            }
        }
    }

    /// <summary>
    /// A temporary database made from the shipped schema, the local config beside the program
    /// pointing at it, an applicationhost.config under %windir%, and the stand-in server on
    /// 127.0.0.1 serving a copy of stubs/data.
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        /// <summary>
        /// AppContext.BaseDirectory is the output folder that holds RCM_WinSvc.dll;
        /// IxroLinModule.config and UpdateZIP are written there.
        /// </summary>
        public static readonly string Bin = AppContext.BaseDirectory;
        /// <summary>
        /// A new GUID per environment keeps the temp folders of successive tests apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rcm-test-" + Guid.NewGuid());
        public readonly string DataFolder;
        public readonly string Url;
        readonly StandInServer Server;

        public TestEnvironment()
        {
            string root = Bin;
            // Walks up from the output folder until an ancestor holds stubs/data. TrimEnd('/')
            // drops the trailing separator so that GetDirectoryName moves up a level instead of
            // returning the same folder.
            while (!Directory.Exists(Path.Combine(root, "stubs", "data")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            DataFolder = Path.Combine(Folder, "data");
            foreach (string file in Directory.GetFiles(Path.Combine(root, "stubs", "data"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(DataFolder, Path.GetRelativePath(Path.Combine(root, "stubs", "data"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Any calls.log among the copied files is removed, so Calls sees only this test's
            // calls.
            File.Delete(Path.Combine(DataFolder, "calls.log"));
            // Binding port 0 and stopping at once yields a port that was free a moment ago, which
            // StandInServer then binds.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            Server = new StandInServer(port, DataFolder);
            Server.Start();

            // BinaryGUID=False stores GUIDs as text, and DateTimeKind=Utc reads times back as UTC
            // to match the DateTime.UtcNow values the tests compare with.
            string connectionString = $"Data Source={Path.Combine(Folder, "test.db")};BinaryGUID=False;DateTimeKind=Utc";
            // The config is rewritten with just these two keys, so each test starts without values
            // that earlier runs wrote there.
            File.WriteAllText(Path.Combine(Bin, "IxroLinModule.config"), new JObject { ["IxroLinModuleURL"] = Url, ["DBConnectionString"] = connectionString }.ToString());
            using (SQLiteConnection connection = new SQLiteConnection(connectionString))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                // The whole schema script runs as one command against the new, empty database
                // file.
                command.CommandText = File.ReadAllText(Path.Combine(Bin, "Databases", "IxroLinModule.sql"));
                command.ExecuteNonQuery();
            }
            // Site writes under Folder/system32/inetsrv/config, so pointing windir at Folder makes
            // lookups of applicationhost.config land there.
            Environment.SetEnvironmentVariable("windir", Folder);
            // The default binding yields server.test as the site address on port 8080.
            Site("*:8080:server.test");
            Setting("CentralServerUrl", Url);
            // DataManagerUrl is the one URL stored without its trailing slash.
            Setting("DataManagerUrl", Url.TrimEnd('/'));
            Setting("LocalRCMUrl", Url);
            Setting("LocalRCCPUrl", Url);
            Setting("DefaultSendMessageChannelDetails", "default-channel");
            Setting("ServerName", "Test");
            // Each IxroLinModuleEnum name gets the setting id-<name>, and tests use these ids as
            // ModuleList.ModuleId values.
            foreach (string module in Enum.GetNames(typeof(Enums.IxroLinModuleEnum)))
            {
                Setting(module, "id-" + module);
            }
        }

        /// <summary>
        /// Replaces the whole applicationhost.config with one http binding for the IxroLinModule
        /// site; bindingInformation uses IIS's ip:port:host form.
        /// </summary>
        public void Site(string bindingInformation)
        {
            string folder = Path.Combine(Folder, "system32", "inetsrv", "config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "applicationhost.config"),
                $@"<configuration><system.applicationHost><sites><site name=""IxroLinModule""><bindings><binding protocol=""http"" bindingInformation=""{bindingInformation}"" /></bindings></site></sites></system.applicationHost></configuration>");
        }

        /// <summary>
        /// Updates the first row with this SettingName, or adds one with a new RowId. Each call
        /// opens and saves its own context.
        /// </summary>
        public void Setting(string name, string value)
        {
            using (IxroLinModuleEntities db = new IxroLinModuleEntities())
            {
                SystemSetting setting = db.SystemSettings.FirstOrDefault(s => s.SettingName == name);
                if (setting == null)
                {
                    db.SystemSettings.Add(new SystemSetting { SettingName = name, SettingValue = value, RowId = Guid.NewGuid() });
                }
                else
                {
                    setting.SettingValue = value;
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// db.Set(row.GetType()) picks the set from each row's runtime type, so rows of different
        /// entity types can be passed together and are saved in one SaveChanges.
        /// </summary>
        public void Add(params object[] rows)
        {
            using (IxroLinModuleEntities db = new IxroLinModuleEntities())
            {
                foreach (object row in rows)
                {
                    db.Set(row.GetType()).Add(row);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// The query runs before the context is disposed, so it must return materialised values
        /// rather than a deferred query.
        /// </summary>
        public T Db<T>(Func<IxroLinModuleEntities, T> query)
        {
            using (IxroLinModuleEntities db = new IxroLinModuleEntities())
            {
                return query(db);
            }
        }

        /// <summary>
        /// Builds a monitor owned by this server's module GUID with NeedMonitor on. set can adjust
        /// fields such as ServiceUrl before the row is saved, and the returned object keeps its
        /// ServiceId for later lookups.
        /// </summary>
        public ServiceMonitorList AddMonitor(string name, long projectType, DateTime lastHeartBeat, Action<ServiceMonitorList> set = null)
        {
            ServiceMonitorList monitor = new ServiceMonitorList
            {
                ServiceId = Guid.NewGuid(),
                ModuleGUID = new Guid(Utility.ThisServerModuleGUID()),
                ServiceName = name,
                ProjectType = projectType,
                NeedMonitor = true,
                LastHeartBeat = lastHeartBeat,
                CreatedDateTime = DateTime.UtcNow,
                UpdatedDateTIme = DateTime.UtcNow
            };
            set?.Invoke(monitor);
            Add(monitor);
            return monitor;
        }

        /// <summary>The stand-in's record of messages and API calls.</summary>
        public string[] Calls(string contains)
        {
            // Each matching line is one logged call. A missing log yields an empty array, so
            // Assert.Empty holds before any call is made.
            string log = Path.Combine(DataFolder, "calls.log");
            return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Contains(contains)).ToArray() : new string[0];
        }

        public void Dispose()
        {
            // The server stops before the data folder it serves is deleted. Clearing the SQLite
            // pools releases pooled connections to test.db before Folder is removed.
            Server.Stop();
            if (Directory.Exists(Path.Combine(Bin, "UpdateZIP")))
            {
                Directory.Delete(Path.Combine(Bin, "UpdateZIP"), true);
            }
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
