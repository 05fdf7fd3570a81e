/*
 * EF6 data context for the SQLite database, together with the code-based configuration that EF6
 * finds in the same assembly. The configuration registers the SQLite provider, turns off database
 * initialization so the tables must already exist, and adds an interceptor that sees every reader
 * command before it runs. Each DbSet is named after its entity, and with pluralizing removed each
 * table name equals the class name.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Dorrabex.QMagic.DAL
{
    public class QMagicEntities : DbContext
    {
        /// <summary>
        /// Needs a connection string named QMagicEntities in the application's config; with the
        /// name= form EF throws rather than falling back to a default database.
        /// </summary>
        public QMagicEntities()
            : base("name=QMagicEntities")
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tablolar sınıf adlarıyla durur (qmUser, qmTicket ...)
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }

        public DbSet<qmUser> qmUser { get; set; }
        public DbSet<qmUserRole> qmUserRole { get; set; }
        public DbSet<qmConfig> qmConfig { get; set; }
        public DbSet<qmLicense> qmLicense { get; set; }
        public DbSet<qmBranch> qmBranch { get; set; }
        public DbSet<qmKiosk> qmKiosk { get; set; }
        public DbSet<qmDigitalSignage> qmDigitalSignage { get; set; }
        public DbSet<qmTerminal> qmTerminal { get; set; }
        public DbSet<qmCounterDisplay> qmCounterDisplay { get; set; }
        public DbSet<qmMainDisplay> qmMainDisplay { get; set; }
        public DbSet<qmLoginLog> qmLoginLog { get; set; }
        public DbSet<qmTicket> qmTicket { get; set; }
        public DbSet<qmService> qmService { get; set; }
        public DbSet<qmSegment> qmSegment { get; set; }
        public DbSet<qmMacro> qmMacro { get; set; }
        public DbSet<qmGenerateTicketTerminal> qmGenerateTicketTerminal { get; set; }
        public DbSet<qmGenerateTicketRule> qmGenerateTicketRule { get; set; }
        public DbSet<qmGenerateTicketItem> qmGenerateTicketItem { get; set; }
        public DbSet<qmTransfer> qmTransfer { get; set; }
        public DbSet<qmTransferService> qmTransferService { get; set; }
        public DbSet<qmTicketHistory> qmTicketHistory { get; set; }
        public DbSet<qmCustomer> qmCustomer { get; set; }
        public DbSet<qmTransferRule> qmTransferRule { get; set; }
        public DbSet<qmTerminalConnection> qmTerminalConnection { get; set; }
        public DbSet<qmAppointment> qmAppointment { get; set; }
    }

    /// <summary>
    /// Registers the SQLite provider in code; the tables come from App_Data/schema.sql.
    /// </summary>
    public class QMagicConfiguration : DbConfiguration
    {
        public QMagicConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            // EF looks up SQL generation by provider invariant name, so the services from the EF6
            // factory are filed under System.Data.SQLite.
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            // Without this resolver EF asks DbProviderFactories, which needs a registration in
            // config; SQLite connections get SQLiteFactory directly and others still go that way.
            SetProviderFactoryResolver(new SQLiteFactoryResolver());
            // Null initializer: EF never creates, migrates or checks the schema, so a missing
            // table shows up only as an error when queried.
            SetDatabaseInitializer<QMagicEntities>(null);
            AddInterceptor(new OffsetWithoutLimitInterceptor());
        }

        class SQLiteFactoryResolver : IDbProviderFactoryResolver
        {
            public DbProviderFactory ResolveProviderFactory(DbConnection connection)
            {
                return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
            }
        }
    }

    /// <summary>
    /// Skip(n) without Take is written as OFFSET without LIMIT, which SQLite refuses.
    /// </summary>
    public class OffsetWithoutLimitInterceptor : DbCommandInterceptor
    {
        public override void ReaderExecuting(DbCommand command, DbCommandInterceptionContext<DbDataReader> interceptionContext)
        {
            // Only the text is checked, case-sensitively: SELECT ... OFFSET 10 becomes SELECT ...
            // LIMIT -1 OFFSET 10, which SQLite reads as no limit; commands that already contain
            // LIMIT are left alone.
            if (command.CommandText.Contains("OFFSET") && !command.CommandText.Contains("LIMIT"))
            {
                command.CommandText = command.CommandText.Replace("OFFSET", "LIMIT -1 OFFSET");
            }
        }
    }
}
