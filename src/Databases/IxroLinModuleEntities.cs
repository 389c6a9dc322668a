/*
 * Maps the service's local SQLite database with Entity Framework 6. The context opens a connection
 * from the local config's connection string and owns it, so disposing the context closes it.
 * OnModelCreating sets singular table names, the keys whose names the conventions would not find,
 * and three relationships linking monitors, module identities, module rows and heartbeat logs. The
 * configuration class registers the SQLite provider and turns off database initialization, so the
 * schema must already exist.
 */
using RCM_WinSvc.Helper;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace RCM_WinSvc.Databases
{
    /// <summary>
    /// The local module database (SQLite); the connection string is the local config's
    /// DBConnectionString. The tables are made by IxroLinModule.sql, not by Entity Framework.
    /// </summary>
    public class IxroLinModuleEntities : DbContext
    {
        public IxroLinModuleEntities()
            : base(new SQLiteConnection(Utility.GetIxroLinModuleConfig(Enums.IxroLinModuleConfig.DBConnectionString.ToString())), true)
        {
            // With proxies off, entities are plain instances and their navigation properties are
            // not lazy-loaded, so related rows must be loaded explicitly.
            Configuration.ProxyCreationEnabled = false;
        }

        public virtual DbSet<ModuleList> ModuleLists { get; set; }
        public virtual DbSet<ServiceMonitorList> ServiceMonitorLists { get; set; }
        public virtual DbSet<ServiceHeartBeatLog> ServiceHeartBeatLogs { get; set; }
        public virtual DbSet<ModuleIdentification> ModuleIdentifications { get; set; }
        public virtual DbSet<ModuleConfiguration> ModuleConfigurations { get; set; }
        public virtual DbSet<Misc> Miscs { get; set; }
        public virtual DbSet<SystemSetting> SystemSettings { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Table names equal class names, so ModuleList maps to table ModuleList, not
            // ModuleLists.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Entity<ModuleIdentification>().HasKey(k => k.GUID);
            modelBuilder.Entity<Misc>().HasKey(k => k.RowId);
            modelBuilder.Entity<ServiceMonitorList>().HasKey(k => k.ServiceId);
            modelBuilder.Entity<ServiceMonitorList>().HasRequired(r => r.ModuleIdentification).WithMany().HasForeignKey(f => f.ModuleGUID);
            // ServiceMonitorId is optional, so a ModuleList row may have no monitor (null).
            modelBuilder.Entity<ServiceMonitorList>().HasMany(m => m.ModuleLists).WithOptional().HasForeignKey(f => f.ServiceMonitorId);
            modelBuilder.Entity<ServiceHeartBeatLog>().HasKey(k => k.RowId);
            modelBuilder.Entity<ServiceHeartBeatLog>().HasRequired(r => r.ServiceMonitorList).WithMany(m => m.ServiceHeartBeatLogs).HasForeignKey(f => f.ServiceMonitorId);
        }
    }

    /// <summary>
    /// Registers the SQLite provider in code; found by Entity Framework in this assembly.
    /// </summary>
    public class IxroLinModuleConfiguration : DbConfiguration
    {
        public IxroLinModuleConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            // A null initializer stops Entity Framework from creating or checking the database.
            SetDatabaseInitializer<IxroLinModuleEntities>(null);
        }
    }
}
