/*
 * Tests the download service, which puts update ZIPs into UpdateZIP under the program folder, laid
 * out as type, module id, revision and file name, as Local builds it. Each file is compared with
 * the copy served from env.DataFolder's own UpdateZIP tree. The revisions on offer and their
 * release flags come from the index.json copied into the data folder, which one test extends
 * before downloading.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Helper;
using RCM_WinSvc.Services;
using System;
using System.IO;
using Xunit;

namespace RCM_WinSvc.Tests
{
    public class DownloadServiceTests
    {
        /// <summary>
        /// The module and app ids used in the served index entries and in both UpdateZIP trees.
        /// </summary>
        const string Module = "a0000000-0000-4000-8000-000000000000";
        const string App = "b0000000-0000-4000-8000-000000000001";

        static string Local(string type, string id, int revision, string name)
        {
            return Path.Combine(TestEnvironment.Bin, "UpdateZIP", type, id, revision.ToString(), name);
        }

        [DbFact]
        public void ModuleDownloadFetchesReleasedRevisionsAndRefetchesOnlyOnWrongMd5()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // Only released revisions are expected to be fetched, so revision 1 must arrive
                // with the served MD5 and revision 2 must stay absent.
                string first = Local("Module", Module, 1, "Module_ModuleUpdater_r1.zip");
                string served = Path.Combine(env.DataFolder, "UpdateZIP", "Module", Module, "1", "Module_ModuleUpdater_r1.zip");

                DownloadService.ModuleDownload(Utility.ThisServerModuleGUID());
                Assert.Equal(Utility.MD5Generator(served), Utility.MD5Generator(first));
                Assert.False(File.Exists(Local("Module", Module, 2, "Module_ModuleUpdater_r2.zip")));

                // A file whose MD5 already matches must not be rewritten, so an old write time set
                // here has to survive the next run.
                File.SetLastWriteTimeUtc(first, new DateTime(2020, 1, 1));
                DownloadService.ModuleDownload(Utility.ThisServerModuleGUID());
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(first));

                // Overwriting the content breaks the MD5, so the next run must fetch the file
                // again and restore the served bytes.
                File.WriteAllText(first, "broken");
                DownloadService.ModuleDownload(Utility.ThisServerModuleGUID());
                Assert.Equal(Utility.MD5Generator(served), Utility.MD5Generator(first));
            }
        }

        [DbFact]
        public void AppsDownloadFetchesEveryRevisionAndRefusesANameWithADirectory()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The served data gets a revision 3 whose ZipFileName "dir/evil.zip" contains a
                // directory. The matching local directory is created ahead of time, so a missing
                // file can only come from the service refusing that name.
                string evil = Path.Combine(env.DataFolder, "UpdateZIP", "Apps", App, "3", "dir", "evil.zip");
                Directory.CreateDirectory(Path.GetDirectoryName(evil));
                File.WriteAllText(evil, "evil");
                Directory.CreateDirectory(Path.GetDirectoryName(Local("Apps", App, 3, "dir/evil.zip")));
                string index = Path.Combine(env.DataFolder, "index.json");
                // The entry is spliced into index.json by trimming the array's closing bracket and
                // appending the object plus a new bracket; the doubled braces are escapes in the
                // interpolated string.
                File.WriteAllText(index, File.ReadAllText(index).TrimEnd().TrimEnd(']') + $@", {{ ""Key"": ""Apps"", ""ModuleId"": ""{App}"", ""Revision"": 3, ""ZipFileName"": ""dir/evil.zip"", ""IsReleased"": true }} ]");

                // Apps downloads take every listed revision, so revisions 1 and 2 must both arrive
                // while revision 3 with the directory name is not written.
                DownloadService.AppsDownload(Utility.ThisServerModuleGUID());

                Assert.True(File.Exists(Local("Apps", App, 1, "Apps_Viewer_r1.zip")));
                Assert.True(File.Exists(Local("Apps", App, 2, "Apps_Viewer_r2.zip")));
                Assert.False(File.Exists(Local("Apps", App, 3, "dir/evil.zip")));
            }
        }

        [DbFact]
        public void GetCurrentRevisionGivesTheHighestModuleRevisionOfThisServerOnly()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // This server has revisions 3 and 5, and another server has 9.
                env.Add(new ModuleList { ModuleGUID = "this", ModuleId = Module, CurrentRevision = 3 },
                    new ModuleList { ModuleGUID = "this", ModuleId = Module, CurrentRevision = 5 },
                    new ModuleList { ModuleGUID = "other", ModuleId = Module, CurrentRevision = 9 });

                // The result must be 5, which shows the other server's higher 9 is ignored. A type
                // with no rows, here Apps, gives 0.
                Assert.Equal(5, DownloadService.GetCurrentRevision("Module", Module, "this"));
                Assert.Equal(0, DownloadService.GetCurrentRevision("Apps", Module, "this"));
            }
        }
    }
}
