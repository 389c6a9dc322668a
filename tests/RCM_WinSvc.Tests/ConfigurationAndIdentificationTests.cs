/*
 * Tests the configuration and identification services. Each test checks both what a service
 * returns and the rows it leaves in the database. Every test builds its own TestEnvironment in a
 * using block, so the database, site binding and settings it touches are thrown away afterwards.
 */
using RCM_WinSvc.Databases;
using RCM_WinSvc.Services;
using System.Linq;
using Xunit;

namespace RCM_WinSvc.Tests
{
    public class ConfigurationAndIdentificationTests
    {
        [DbFact]
        public void GetModuleConfigurationCreatesAMissingRowAndRaisesShortStoredIntervals()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // No row exists yet for (Job, this), so the passed values come back unchanged and
                // are stored as a new row, which the next two asserts check.
                ModuleConfiguration created = ModuleConfigurationService.GetModuleConfiguration(new ModuleConfiguration { ModuleName = "Job", ModuleGUID = "this", StartInterval = 250, RepeatInterval = 5000, IsEnabled = true });
                Assert.Equal((250, 5000, true), (created.StartInterval, created.RepeatInterval, created.IsEnabled));
                Assert.Equal(250, env.Db(db => db.ModuleConfigurations.Single(c => c.ModuleName == "Job" && c.ModuleGUID == "this").StartInterval));

                // A second call with the same key ignores the passed 7000/7000/false and returns
                // the stored row. The stored StartInterval of 250 comes back raised to 1000,
                // RepeatInterval 5000 is kept, and no second row is added.
                ModuleConfiguration stored = ModuleConfigurationService.GetModuleConfiguration(new ModuleConfiguration { ModuleName = "Job", ModuleGUID = "this", StartInterval = 7000, RepeatInterval = 7000, IsEnabled = false });
                Assert.Equal((1000, 5000, true), (stored.StartInterval, stored.RepeatInterval, stored.IsEnabled));
                Assert.Equal(1, env.Db(db => db.ModuleConfigurations.Count()));
            }
        }

        [DbFact]
        public void GetIxroLinModuleSiteIPAddressGivesTheSiteAddressShortAndFull()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                // The default binding "*:8080:server.test" gives the bare host name, and with true
                // a full URL that carries port 8080.
                Assert.Equal("server.test", IdentificationService.GetIxroLinModuleSiteIPAddress());
                Assert.Equal("http://server.test:8080/", IdentificationService.GetIxroLinModuleSiteIPAddress(true));
                env.Site("10.0.0.5:80:");
                Assert.Equal("10.0.0.5", IdentificationService.GetIxroLinModuleSiteIPAddress());
                Assert.Equal("http://10.0.0.5/", IdentificationService.GetIxroLinModuleSiteIPAddress(true));
            }
        }

        [DbFact]
        public void GetModuleGUIDFindsTheRowItCreatedAndOnlyTheFirstIsPrimary()
        {
            using (TestEnvironment env = new TestEnvironment())
            {
                ModuleIdentification first = IdentificationService.GetModuleGUID();
                Assert.Equal(("server.test", true), (first.ServerAddress, first.IsPrimaryServer));
                // A repeated call with the same site must return the same GUID, so the row created
                // by the first call is found again rather than added twice.
                Assert.Equal(first.GUID, IdentificationService.GetModuleGUID().GUID);

                // A new binding makes the service create a second row for the new address, and the
                // test expects that row not to be primary because it is not the first.
                env.Site("10.0.0.5:80:");
                ModuleIdentification second = IdentificationService.GetModuleGUID();
                Assert.Equal(("10.0.0.5", false), (second.ServerAddress, second.IsPrimaryServer));
                Assert.Equal(2, env.Db(db => db.ModuleIdentifications.Count()));
            }
        }
    }
}
