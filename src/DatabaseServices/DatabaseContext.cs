/*
 * Sets up an Entity Framework 6 context over a local SQLite database file and registers the SQLite
 * provider it needs. The DbConfigurationType attribute makes EF use SQLiteConfiguration for this
 * context, which maps both SQLite provider names to the same factory and provider services. When
 * EF first builds the model, OnModelCreating installs SQLiteContextInitializer, which creates the
 * file and its tables from the model if the file does not exist yet.
 */
using System;
using System.Data.Entity;
using solbeto.Model;
using System.Data.SQLite;
using SQLite.CodeFirst;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite.EF6;

namespace solbeto.DatabaseServices
{
    [DbConfigurationType(typeof(SQLiteConfiguration))]
    public class DatabaseContext : DbContext
    {
        public virtual DbSet<PauseSale> PauseSales { get; set; }
        public virtual DbSet<TransactionOffline> TransactionOfflines { get; set; }
        public virtual DbSet<SolveNorettingsLite> SolveNorettings { get; set; }
        public virtual DbSet<PrinterLite> PrinterLite { get; set; }
        public virtual DbSet<CategoryLite> CategoryLite { get; set; }
        /// <summary>
        /// Builds the connection itself. The file is
        /// &lt;LocalApplicationData&gt;\OBLAREX\&lt;dbname&gt;.db, with foreign keys enforced, WAL
        /// journaling and a 5000 ms busy timeout on locked writes. The trailing true gives the
        /// context ownership of the connection, so disposing the context disposes it.
        /// </summary>
        public DatabaseContext(string dbname) : base(new SQLiteConnection()
        {
            ConnectionString = new SQLiteConnectionStringBuilder()
            {
                DataSource = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "OBLAREX\\" + dbname + ".db",
                ForeignKeys = true,
                JournalMode = SQLiteJournalModeEnum.Wal,
                SyncMode = SynchronizationModes.Normal,
                CacheSize = 10000,
                Pooling = true,
                BusyTimeout = 5000
            }.ConnectionString
        }, true)
        {
            Database.Log = Console.Write;
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            var sqliteConnectionInitializer = new SQLiteContextInitializer(modelBuilder);
            // EF runs OnModelCreating once per context type, when the model is first built. The
            // initializer is registered here because SQLite.CodeFirst needs this model builder to
            // generate the table definitions.
            Database.SetInitializer(sqliteConnectionInitializer);
        }
    }

    public class SQLiteConfiguration : DbConfiguration, IDbConnectionFactory
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);

            var sqLiteProviderServices = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));

            SetProviderServices("System.Data.SQLite", sqLiteProviderServices);
            SetProviderServices("System.Data.SQLite.EF6", sqLiteProviderServices);

            // Lookups by name or connection string with no configured connection then go through
            // CreateConnection below.
            SetDefaultConnectionFactory(this);
        }

        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new SQLiteConnection(nameOrConnectionString);
        }
    }

    public class SQLiteContextInitializer : SqliteCreateDatabaseIfNotExists<DatabaseContext>
    {
        public SQLiteContextInitializer(DbModelBuilder modelBuilder) : base(modelBuilder) { }

        protected override void Seed(DatabaseContext context)
        {
            // Each Set call only fetches the set and adds no rows, so a newly created database
            // starts with empty tables.
            context.Set<PauseSale>();
            context.Set<TransactionOffline>();
            context.Set<SolveNorettingsLite>();
            context.Set<PrinterLite>();
            context.Set<CategoryLite>();
        }
    }
}
