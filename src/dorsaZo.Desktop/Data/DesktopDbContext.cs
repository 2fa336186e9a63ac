/*
 * Defines the SQLite model for the desktop app's local database. The context exposes one set per
 * stored type, and OnModelCreating sets keys, string lengths, unique and lookup indexes, and the
 * two configured relationships. Several entities use natural string keys instead of generated ids:
 * CloudAccount uses Phone, PairedDevice uses MediaDrmId and ExportJob uses JobId. The caller picks
 * the provider and connection through the constructor options. The design-time factory supplies
 * its own SQLite file so the EF tools can build the context without the app's startup code.
 */
using dorsaZo.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace dorsaZo.Desktop.Data;

/// <summary>
/// Contexte EF Core SQLite pour l'application Desktop.
/// </summary>
public class DesktopDbContext : DbContext
{
    /// <summary>
    /// Options are passed in, so this class never chooses a connection itself. The runtime host and
    /// the design-time factory below each supply their own.
    /// </summary>
    public DesktopDbContext(DbContextOptions<DesktopDbContext> options)
        : base(options) { }

    /// <summary>
    /// Each expression-bodied property calls Set&lt;T&gt;() on every access instead of storing a
    /// field. By EF Core convention, the property name also becomes the table name.
    /// </summary>
    public DbSet<CloudAccount> CloudAccounts => Set<CloudAccount>();
    public DbSet<PairedDevice> PairedDevices => Set<PairedDevice>();
    public DbSet<DeviceSim> DeviceSims => Set<DeviceSim>();
    public DbSet<SaleRecord> SaleRecords => Set<SaleRecord>();
    /// <summary>
    /// Under that convention this table is named SalePayments, not DesktopSalePayment.
    /// Notifications, CloudConfigs and PaymentTransactions follow the same rule, so renaming one of
    /// these properties renames its table in the next migration.
    /// </summary>
    public DbSet<DesktopSalePayment> SalePayments => Set<DesktopSalePayment>();
    public DbSet<SmsTransactionRecord> SmsTransactionRecords => Set<SmsTransactionRecord>();
    public DbSet<ExportJob> ExportJobs => Set<ExportJob>();
    public DbSet<PairingCode> PairingCodes => Set<PairingCode>();
    public DbSet<WebNotification> Notifications => Set<WebNotification>();
    public DbSet<PendingCloudNotification> PendingCloudNotifications => Set<PendingCloudNotification>();
    public DbSet<DesktopCloudConfig> CloudConfigs => Set<DesktopCloudConfig>();
    public DbSet<DesktopOperator> DesktopOperators => Set<DesktopOperator>();
    public DbSet<DesktopService> DesktopServices => Set<DesktopService>();
    public DbSet<DesktopSmsPattern> DesktopSmsPatterns => Set<DesktopSmsPattern>();
    public DbSet<DesktopServiceOperationConfig> DesktopServiceOperationConfigs => Set<DesktopServiceOperationConfig>();
    public DbSet<DesktopTariffBracket> DesktopTariffBrackets => Set<DesktopTariffBracket>();
    public DbSet<DesktopConfig> DesktopConfigs => Set<DesktopConfig>();
    /// <summary>Transactions de paiement confirmées.</summary>
    public DbSet<DesktopPaymentTransaction> PaymentTransactions => Set<DesktopPaymentTransaction>();

    /// <summary>
    /// Fluent settings here override EF conventions. SQLite does not enforce the HasMaxLength
    /// values, so a longer string is still stored. The lengths only go into the model and into
    /// migrations.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        // ── CloudAccount : clé primaire sur Phone ────────────────────────────
        model.Entity<CloudAccount>(e =>
        {
            // Phone is the primary key. EF Core does not let a tracked entity change its key, so
            // moving an account to a new phone means removing the row and adding a new one.
            e.HasKey(a => a.Phone);
            e.Property(a => a.Phone).HasMaxLength(20);
            e.Property(a => a.PinHash).HasMaxLength(128);
            e.Property(a => a.PinSalt).HasMaxLength(64);
            e.Property(a => a.LoginAlias).HasMaxLength(20);
            // Uniqueness applies only to rows with a non-null LoginAlias, so any number of
            // accounts can have no alias. The filter is raw SQL that names the column in double
            // quotes, so renaming the property also means editing this string.
            e.HasIndex(a => a.LoginAlias).IsUnique().HasFilter("\"LoginAlias\" IS NOT NULL");
        });

        // ── PairedDevice : clé primaire sur MediaDrmId ───────────────────────
        model.Entity<PairedDevice>(e =>
        {
            // MediaDrmId identifies a device. DeviceSim, SaleRecord and DesktopSalePayment store
            // the same value in columns of the same 64-character length.
            e.HasKey(d => d.MediaDrmId);
            e.Property(d => d.MediaDrmId).HasMaxLength(64);
            e.Property(d => d.AccountPhone).HasMaxLength(20);
            e.Property(d => d.DeviceName).HasMaxLength(100);
            e.Property(d => d.AgentName).HasMaxLength(100);
            e.Property(d => d.KioskName).HasMaxLength(100);
            e.Property(d => d.Status).HasMaxLength(20);
        });

        // ── DeviceSim : clé étrangère vers PairedDevice ──────────────────────
        model.Entity<DeviceSim>(e =>
        {
            e.HasKey(s => s.Id);
            e.Property(s => s.DeviceMediaDrmId).HasMaxLength(64);
            e.Property(s => s.OperatorName).HasMaxLength(50);
            e.Property(s => s.PhoneNumber).HasMaxLength(20);

            // One-to-many: each SIM points to its device through DeviceMediaDrmId, and
            // PairedDevice.Sims collects them.
            e.HasOne(s => s.Device)
             .WithMany(d => d.Sims)
             .HasForeignKey(s => s.DeviceMediaDrmId);
        });

        // ── SaleRecord ───────────────────────────────────────────────────────
        model.Entity<SaleRecord>(e =>
        {
            e.HasKey(s => s.Id);
            // Nothing here configures a relationship to PairedDevice for this column, so the model
            // treats it as a plain value.
            e.Property(s => s.DeviceMediaDrmId).HasMaxLength(64);
            e.Property(s => s.ServiceName).HasMaxLength(100);
            e.Property(s => s.OperatorName).HasMaxLength(50);
            e.Property(s => s.ProductType).HasMaxLength(20);
            e.Property(s => s.OperationType).HasMaxLength(20);
            e.Property(s => s.PhoneNumber).HasMaxLength(20);
            e.Property(s => s.Status).HasMaxLength(20);
            e.Property(s => s.Reference).HasMaxLength(100);
            e.Property(s => s.PaymentStatus).HasMaxLength(20);
        });

        // ── DesktopSalePayment ───────────────────────────────────────────────
        model.Entity<DesktopSalePayment>(e =>
        {
            e.HasKey(p => p.Id);
            e.Property(p => p.DeviceMediaDrmId).HasMaxLength(64);
            e.Property(p => p.SaleLocalId).HasMaxLength(100);
            e.Property(p => p.PaymentLocalId).HasMaxLength(100);
            e.Property(p => p.Note).HasMaxLength(200);
            // A payment's local id must be unique within one device and one sale. For example,
            // devices A and B can both save sale "s1" with payment "p1", but a second ("A", "s1",
            // "p1") row makes SaveChanges throw a DbUpdateException.
            e.HasIndex(p => new { p.DeviceMediaDrmId, p.SaleLocalId, p.PaymentLocalId }).IsUnique();
        });

        // ── SmsTransactionRecord ─────────────────────────────────────────────
        model.Entity<SmsTransactionRecord>(e =>
        {
            e.HasKey(t => t.Id);
            // The unique index on SmsHash makes the database reject a second record with the same
            // hash. Any code that re-imports the same SMS must check first or handle the failed
            // save.
            e.HasIndex(t => t.SmsHash).IsUnique();
        });

        // ── ExportJob : clé primaire JobId (string) ──────────────────────────
        model.Entity<ExportJob>(e =>
        {
            // A string key, so the caller must set JobId before inserting. Nothing in this mapping
            // generates it.
            e.HasKey(j => j.JobId);
            e.Property(j => j.JobId).HasMaxLength(64);
            e.Property(j => j.AccountPhone).HasMaxLength(20);
        });

        // ── PairingCode ──────────────────────────────────────────────────────
        model.Entity<PairingCode>(e =>
        {
            e.HasKey(p => p.Id);
            e.Property(p => p.Code).HasMaxLength(10);
            e.Property(p => p.AccountPhone).HasMaxLength(20);
            // This index speeds up lookups by Code but is not unique, so two rows can hold the
            // same code.
            e.HasIndex(p => p.Code);
        });

        // ── WebNotification ──────────────────────────────────────────────────
        model.Entity<WebNotification>(e =>
        {
            e.HasKey(n => n.Id);
            e.Property(n => n.AccountPhone).HasMaxLength(20);
            e.Property(n => n.Type).HasMaxLength(50);
        });

        // ── PendingCloudNotification ─────────────────────────────────────────
        model.Entity<PendingCloudNotification>(e =>
        {
            e.HasKey(p => p.Id);
            // Speeds up queries that filter or order pending notifications by creation time.
            e.HasIndex(p => p.CreatedAt);
        });

        // ── DesktopCloudConfig ───────────────────────────────────────────────
        model.Entity<DesktopCloudConfig>(e =>
        {
            e.HasKey(c => c.Id);
            e.Property(c => c.ServerUrl).HasMaxLength(500);
            e.Property(c => c.AccountPhone).HasMaxLength(20);
            // The access token gets a much larger length than the refresh token.
            e.Property(c => c.AccessToken).HasMaxLength(2048);
            e.Property(c => c.RefreshToken).HasMaxLength(512);
            e.Property(c => c.SubscriptionStatus).HasMaxLength(20);
            e.Property(c => c.DeviceId).HasMaxLength(64);
            e.Property(c => c.ServerPinHashEncrypted).HasMaxLength(512);
        });

        // ── DesktopOperator ──────────────────────────────────────────────────
        model.Entity<DesktopOperator>(e =>
        {
            e.HasKey(o => o.Id);
            e.Property(o => o.Name).HasMaxLength(100);
            e.Property(o => o.ColorPrimary).HasMaxLength(20);
            e.Property(o => o.ColorSecondary).HasMaxLength(20);
            // Each operator name may appear only once.
            e.HasIndex(o => o.Name).IsUnique();
        });

        // ── DesktopService ───────────────────────────────────────────────────
        model.Entity<DesktopService>(e =>
        {
            e.HasKey(s => s.Id);
            e.Property(s => s.Name).HasMaxLength(100);
            e.Property(s => s.DefaultSender).HasMaxLength(50);
            e.Property(s => s.Type).HasMaxLength(20);
            e.Property(s => s.UssdTransferTemplate).HasMaxLength(500);
            e.Property(s => s.UssdBalanceCode).HasMaxLength(50);
            e.Property(s => s.ColorPrimary).HasMaxLength(20);
            e.Property(s => s.ColorSecondary).HasMaxLength(20);
            // Links each service to its operator through OperatorId, and DesktopOperator.Services
            // collects the operator's services.
            e.HasOne(s => s.Operator)
             .WithMany(o => o.Services)
             .HasForeignKey(s => s.OperatorId);
            // A service name must be unique within one operator only. Two operators can each have
            // a service with the same name, but one operator cannot have two.
            e.HasIndex(s => new { s.OperatorId, s.Name }).IsUnique();
        });

        // ── DesktopSmsPattern ────────────────────────────────────────────────
        model.Entity<DesktopSmsPattern>(e =>
        {
            e.HasKey(p => p.Id);
            e.Property(p => p.ServiceName).HasMaxLength(100);
            e.Property(p => p.OperationType).HasMaxLength(50);
            // Patterns are looked up by service name text, not by a service id. The index is not
            // unique, so one service can have many patterns.
            e.HasIndex(p => p.ServiceName);
        });

        // ── DesktopServiceOperationConfig ────────────────────────────────────
        model.Entity<DesktopServiceOperationConfig>(e =>
        {
            e.HasKey(c => c.Id);
            e.Property(c => c.OperationType).HasMaxLength(20);
            e.Property(c => c.UssdCode).HasMaxLength(500);
            // Indexes ServiceId for lookups. No relationship to DesktopService is configured here.
            e.HasIndex(c => c.ServiceId);
        });

        // ── DesktopTariffBracket ─────────────────────────────────────────────
        model.Entity<DesktopTariffBracket>(e =>
        {
            e.HasKey(t => t.Id);
            e.HasIndex(t => t.ServiceId);
        });

        // ── DesktopConfig ────────────────────────────────────────────────────
        model.Entity<DesktopConfig>(e =>
        {
            e.HasKey(c => c.Id);
            e.Property(c => c.Currency).HasMaxLength(10);
        });

        // ── DesktopPaymentTransaction ─────────────────────────────────────────
        model.Entity<DesktopPaymentTransaction>(e =>
        {
            e.HasKey(p => p.Id);
            e.Property(p => p.Currency).HasMaxLength(10);
            e.Property(p => p.MobileMoneyOperator).HasMaxLength(50);
            // Supports filtering and ordering confirmed payments by their confirmation time.
            e.HasIndex(p => p.ConfirmedAt);
        });
    }
}

/// <summary>DbContext utilisé uniquement par les outils EF Design-Time (migrations).</summary>
public class DesktopDesignTimeDbContextFactory : Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<DesktopDbContext>
{
    /// <summary>
    /// The EF tools call this through IDesignTimeDbContextFactory when they build migrations. The
    /// args parameter is ignored.
    /// </summary>
    public DesktopDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<DesktopDbContext>();
        // The relative path resolves against the tool's working directory. This file is used only
        // by the EF tools, not by the running app.
        optionsBuilder.UseSqlite("Data Source=design-time.db3");
        return new DesktopDbContext(optionsBuilder.Options);
    }
}
