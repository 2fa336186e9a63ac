/*
 * Builds the desktop store's SQLite schema in one step and removes it again. Up creates eighteen
 * tables, four foreign keys that cascade on delete, and fourteen indexes. Down drops the same
 * eighteen tables, which removes every stored row with them. Entity Framework Core runs Up when
 * the database is migrated forward past this migration and Down when it is rolled back, so the two
 * methods must name the same tables. Up creates each principal table before any table whose
 * foreign key points at it, and Down drops those dependents first. Column types follow the SQLite
 * provider's mapping: strings, dates, GUIDs and decimals are stored as TEXT, and booleans and ints
 * as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace dorsaZo.Desktop.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Account rows are keyed by the phone string itself. PinHash and PinSalt are required,
            // while the tokens and their expiry may be null. The maxLength values are kept in the
            // model but SQLite does not enforce them on a plain TEXT column, so a longer string is
            // still stored.
            migrationBuilder.CreateTable(
                name: "CloudAccounts",
                columns: table => new
                {
                    Phone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    LoginAlias = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    PinHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    PinSalt = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    TrialConsumed = table.Column<bool>(type: "INTEGER", nullable: false),
                    OwnsDesktopLocal = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccessToken = table.Column<string>(type: "TEXT", nullable: true),
                    RefreshToken = table.Column<string>(type: "TEXT", nullable: true),
                    TokenExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key compares as exact text, so two spellings of one number, such as with
                    // and without a leading plus sign, become two separate rows.
                    table.PrimaryKey("PK_CloudAccounts", x => x.Phone);
                });

            // Holds the connection, licence, trial, quota and tray settings in one wide row type.
            // Nothing here limits the table to a single row. NextPaymentAmount is a decimal stored
            // as TEXT. Every nullable timestamp means "not yet happened" when empty, and the
            // required strings and flags have no database default, so each insert must supply
            // them.
            migrationBuilder.CreateTable(
                name: "CloudConfigs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ServerUrl = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    AccountPhone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    AccessToken = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: true),
                    RefreshToken = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    TokenExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DeviceId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    SubscriptionStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    IsTestMode = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastServerTimeUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastCheckedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LicenseKind = table.Column<string>(type: "TEXT", nullable: false),
                    LastMirroredAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Plan = table.Column<string>(type: "TEXT", nullable: true),
                    CurrentPeriodEndsAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    GraceStartedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NextPaymentAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    LastBackupAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PaymentPendingAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PaymentPendingPlan = table.Column<string>(type: "TEXT", nullable: true),
                    MinimizeToTray = table.Column<bool>(type: "INTEGER", nullable: false),
                    ServerPinHashEncrypted = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    LicenseBlob = table.Column<string>(type: "TEXT", nullable: true),
                    LicenseStatus = table.Column<string>(type: "TEXT", nullable: false),
                    TrialEndsAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsTrial = table.Column<bool>(type: "INTEGER", nullable: false),
                    TrialSubscribedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TrialReminderShown = table.Column<bool>(type: "INTEGER", nullable: false),
                    LaunchOnStartup = table.Column<bool>(type: "INTEGER", nullable: false),
                    QuotaTotal = table.Column<int>(type: "INTEGER", nullable: false),
                    QuotaUsed = table.Column<int>(type: "INTEGER", nullable: false),
                    LastConsolidatedPullAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY
                    // AUTOINCREMENT, so SQLite hands out rising ids and does not reuse the id of a
                    // deleted row.
                    table.PrimaryKey("PK_CloudConfigs", x => x.Id);
                });

            // Holds the currency code (at most 10 characters in the model) and when the setting
            // last changed; both are required.
            migrationBuilder.CreateTable(
                name: "DesktopConfigs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Id is autoincrementing here too, so a deleted row's id is not reused.
                    table.PrimaryKey("PK_DesktopConfigs", x => x.Id);
                });

            // Operators use a GUID key stored as TEXT, and the database generates no value for it,
            // so each inserted row must carry its Id. Name is unique through the index created
            // further down.
            migrationBuilder.CreateTable(
                name: "DesktopOperators",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    ColorPrimary = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ColorSecondary = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // This key is the principal for DesktopServices.OperatorId, which is why this
                    // table is created before DesktopServices.
                    table.PrimaryKey("PK_DesktopOperators", x => x.Id);
                });

            // Per-service operation settings: a USSD code, an instruction text, fixed and
            // percentage fees and a bonus percent, all as TEXT decimals. ServiceId is indexed
            // further down but has no foreign key, so the database does not check that the service
            // exists. Deleting a service does not remove these rows.
            migrationBuilder.CreateTable(
                name: "DesktopServiceOperationConfigs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperationType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    UssdCode = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    InstructionText = table.Column<string>(type: "TEXT", nullable: false),
                    FeeFixed = table.Column<decimal>(type: "TEXT", nullable: false),
                    FeePercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    BonusPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key; several rows may share one ServiceId.
                    table.PrimaryKey("PK_DesktopServiceOperationConfigs", x => x.Id);
                });

            // Patterns are tied to a service by its name string, not by a service id. The index on
            // ServiceName is not unique, so several patterns can exist for one name, each with its
            // own Priority. ParsingRegex, Direction and Kind have no length limit.
            migrationBuilder.CreateTable(
                name: "DesktopSmsPatterns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServiceName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    OperationType = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ParsingRegex = table.Column<string>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    Direction = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key; the pattern's identity is independent of ServiceName, so renaming
                    // a service leaves its patterns under the old name.
                    table.PrimaryKey("PK_DesktopSmsPatterns", x => x.Id);
                });

            // Amount brackets per service. Min and Max are decimals stored as TEXT, so any range
            // test run in SQL compares strings: "100" sorts before "20". The fee and bonus columns
            // may be null, which keeps an unset fee distinct from a fee of zero. ServiceId has an
            // index but no foreign key.
            migrationBuilder.CreateTable(
                name: "DesktopTariffBrackets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServiceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Min = table.Column<decimal>(type: "TEXT", nullable: false),
                    Max = table.Column<decimal>(type: "TEXT", nullable: false),
                    WithdrawalFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    DepositProximityFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    DepositDistanceFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    TransferSubscriberFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    TransferOtherOperatorFee = table.Column<decimal>(type: "TEXT", nullable: true),
                    WithdrawalBonus = table.Column<decimal>(type: "TEXT", nullable: true),
                    DepositBonus = table.Column<decimal>(type: "TEXT", nullable: true),
                    TransferBonus = table.Column<decimal>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key; nothing here stops two brackets of one service from overlapping.
                    table.PrimaryKey("PK_DesktopTariffBrackets", x => x.Id);
                });

            // The key is a caller-supplied string of at most 64 characters, not a generated
            // number. DateFrom and DateTo may be null for an open range. CompletedAt and
            // ErrorMessage stay null until the job ends.
            migrationBuilder.CreateTable(
                name: "ExportJobs",
                columns: table => new
                {
                    JobId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AccountPhone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    Format = table.Column<string>(type: "TEXT", nullable: false),
                    DataType = table.Column<string>(type: "TEXT", nullable: false),
                    DateFrom = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DateTo = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RequestedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    RecordCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Columns = table.Column<string>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Inserting a second job with an existing JobId fails on the primary key.
                    table.PrimaryKey("PK_ExportJobs", x => x.JobId);
                });

            // AccountPhone is required but has no foreign key to CloudAccounts, so a notification
            // can outlive its account row. ActionRoute is optional, and IsRead starts with
            // whatever value the inserting code gives it.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountPhone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false),
                    ActionRoute = table.Column<string>(type: "TEXT", nullable: true),
                    IsRead = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key.
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // Devices are keyed by the MediaDrmId string (at most 64 characters in the model).
            // Status is a string of at most 20 characters. LastSyncAt and LastSeenAt are null
            // until the first sync or contact.
            migrationBuilder.CreateTable(
                name: "PairedDevices",
                columns: table => new
                {
                    MediaDrmId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AccountPhone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    DeviceName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    DeviceType = table.Column<string>(type: "TEXT", nullable: false),
                    AgentName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    KioskName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    PairedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSyncAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSeenAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // This key is the principal for three cascading foreign keys: deleting one
                    // device row also deletes its DeviceSims, SaleRecords and
                    // SmsTransactionRecords rows.
                    table.PrimaryKey("PK_PairedDevices", x => x.MediaDrmId);
                });

            // A code is bound to an account phone and carries both an expiry time and a used flag,
            // all required.
            migrationBuilder.CreateTable(
                name: "PairingCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    AccountPhone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsUsed = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is the GUID, not Code; uniqueness of codes is not enforced.
                    table.PrimaryKey("PK_PairingCodes", x => x.Id);
                });

            // Payment rows carry no account column, only the amount, currency, operator and the
            // period paid for. All three timestamps are required.
            migrationBuilder.CreateTable(
                name: "PaymentTransactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    MobileMoneyOperator = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ConfirmedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PeriodEnd = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key.
                    table.PrimaryKey("PK_PaymentTransactions", x => x.Id);
                });

            // Queue rows for cloud notifications. NotificationId has no foreign key to
            // Notifications, so a queued entry can remain after its notification is deleted.
            // RetryCount and NextRetryAt carry the retry state: NextRetryAt is null when no retry
            // time is set.
            migrationBuilder.CreateTable(
                name: "PendingCloudNotifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    NotificationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RetryCount = table.Column<int>(type: "INTEGER", nullable: false),
                    NextRetryAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // GUID key; queue order comes from the CreatedAt index, not from the key.
                    table.PrimaryKey("PK_PendingCloudNotifications", x => x.Id);
                });

            // Payments point at a sale by the device id plus the sale's local id string, not by
            // SaleRecords.Id. Unlike SaleRecords, DeviceMediaDrmId has no foreign key here, so
            // deleting a device does not cascade to its payments.
            migrationBuilder.CreateTable(
                name: "SalePayments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceMediaDrmId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SaleLocalId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    PaymentLocalId = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The GUID key identifies a row, but a payment's identity across syncs is the
                    // three-column unique index created further down.
                    table.PrimaryKey("PK_SalePayments", x => x.Id);
                });

            // Created only after DesktopOperators because its foreign key needs the principal
            // table to exist. The USSD template, balance code, colours and Notes are all required
            // strings.
            migrationBuilder.CreateTable(
                name: "DesktopServices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    DefaultSender = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    UssdTransferTemplate = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    UssdBalanceCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ColorPrimary = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    ColorSecondary = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key.
                    table.PrimaryKey("PK_DesktopServices", x => x.Id);
                    // Cascade: deleting an operator deletes its services. The cascade stops here,
                    // because the operation-config and tariff tables refer to ServiceId without a
                    // foreign key.
                    table.ForeignKey(
                        name: "FK_DesktopServices_DesktopOperators_OperatorId",
                        column: x => x.OperatorId,
                        principalTable: "DesktopOperators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SIM rows per device and slot. The DeviceMediaDrmId index is not unique, so nothing
            // here makes a device and slot pair unique; two rows may claim the same SlotIndex.
            migrationBuilder.CreateTable(
                name: "DeviceSims",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceMediaDrmId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SlotIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    OperatorName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    PhoneNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    LocalId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key; LocalId is a separate required string with no index.
                    table.PrimaryKey("PK_DeviceSims", x => x.Id);
                    // Cascade: removing a paired device removes its SIM rows.
                    table.ForeignKey(
                        name: "FK_DeviceSims_PairedDevices_DeviceMediaDrmId",
                        column: x => x.DeviceMediaDrmId,
                        principalTable: "PairedDevices",
                        principalColumn: "MediaDrmId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sale rows per device. Amount, Fees, EstimatedBonus and TotalPaid are required TEXT
            // decimals, and ActualBonus stays null until known. FirstSyncedAt and CloudSyncedAt
            // are nullable, while SyncedAt is always set. LocalId has neither an index nor a
            // unique constraint in this migration.
            migrationBuilder.CreateTable(
                name: "SaleRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocalId = table.Column<string>(type: "TEXT", nullable: false),
                    DeviceMediaDrmId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AccountPhone = table.Column<string>(type: "TEXT", nullable: false),
                    ServiceName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    OperatorName = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ProductType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    OperationType = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    PhoneNumber = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Fees = table.Column<decimal>(type: "TEXT", nullable: false),
                    EstimatedBonus = table.Column<decimal>(type: "TEXT", nullable: false),
                    ActualBonus = table.Column<decimal>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    SimLocalId = table.Column<string>(type: "TEXT", nullable: false),
                    CustomerContactState = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerContactResolvedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PaymentStatus = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    TotalPaid = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FirstSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CloudSyncedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // GUID key.
                    table.PrimaryKey("PK_SaleRecords", x => x.Id);
                    // Cascade: removing a paired device removes its sales, but not the
                    // SalePayments rows that point at them.
                    table.ForeignKey(
                        name: "FK_SaleRecords_PairedDevices_DeviceMediaDrmId",
                        column: x => x.DeviceMediaDrmId,
                        principalTable: "PairedDevices",
                        principalColumn: "MediaDrmId",
                        onDelete: ReferentialAction.Cascade);
                });

            // SMS records per device. DeviceMediaDrmId has no maxLength here, unlike the other
            // device columns; SQLite stores it the same either way.
            migrationBuilder.CreateTable(
                name: "SmsTransactionRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocalId = table.Column<string>(type: "TEXT", nullable: false),
                    DeviceMediaDrmId = table.Column<string>(type: "TEXT", nullable: false),
                    AccountPhone = table.Column<string>(type: "TEXT", nullable: false),
                    Sender = table.Column<string>(type: "TEXT", nullable: false),
                    Body = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReceivedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SmsHash = table.Column<string>(type: "TEXT", nullable: false),
                    SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // GUID key; duplicate messages are kept out by the SmsHash unique index, not
                    // by this key.
                    table.PrimaryKey("PK_SmsTransactionRecords", x => x.Id);
                    // Cascade: removing a paired device removes its SMS records.
                    table.ForeignKey(
                        name: "FK_SmsTransactionRecords_PairedDevices_DeviceMediaDrmId",
                        column: x => x.DeviceMediaDrmId,
                        principalTable: "PairedDevices",
                        principalColumn: "MediaDrmId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The filter leaves null aliases out of the index, so any number of accounts may have
            // no alias. Two accounts with the same non-null alias are rejected.
            migrationBuilder.CreateIndex(
                name: "IX_CloudAccounts_LoginAlias",
                table: "CloudAccounts",
                column: "LoginAlias",
                unique: true,
                filter: "\"LoginAlias\" IS NOT NULL");

            // Operator names must be unique. The comparison is exact text under SQLite's default
            // collation, so "Alpha" and "alpha" count as two names.
            migrationBuilder.CreateIndex(
                name: "IX_DesktopOperators_Name",
                table: "DesktopOperators",
                column: "Name",
                unique: true);

            // A plain lookup index; many configs may share a ServiceId.
            migrationBuilder.CreateIndex(
                name: "IX_DesktopServiceOperationConfigs_ServiceId",
                table: "DesktopServiceOperationConfigs",
                column: "ServiceId");

            // Service names must be unique within an operator only. Operator A and operator B may
            // each have a service named "Transfer", but A cannot have two. The leading column is
            // OperatorId, so this index also serves lookups on the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_DesktopServices_OperatorId_Name",
                table: "DesktopServices",
                columns: new[] { "OperatorId", "Name" },
                unique: true);

            // Non-unique, so a lookup by service name can return several patterns.
            migrationBuilder.CreateIndex(
                name: "IX_DesktopSmsPatterns_ServiceName",
                table: "DesktopSmsPatterns",
                column: "ServiceName");

            // Non-unique lookup index on the bracket's service.
            migrationBuilder.CreateIndex(
                name: "IX_DesktopTariffBrackets_ServiceId",
                table: "DesktopTariffBrackets",
                column: "ServiceId");

            // Non-unique index on the device id; it speeds up the foreign key lookups and the
            // cascade deletes.
            migrationBuilder.CreateIndex(
                name: "IX_DeviceSims_DeviceMediaDrmId",
                table: "DeviceSims",
                column: "DeviceMediaDrmId");

            // Non-unique: a lookup by code can return several rows, for example an expired one and
            // a newer one with the same code, so callers have to tell them apart by ExpiresAt and
            // IsUsed.
            migrationBuilder.CreateIndex(
                name: "IX_PairingCodes_Code",
                table: "PairingCodes",
                column: "Code");

            // Dates are stored as TEXT, so range scans and ordering on this index follow text
            // order.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentTransactions_ConfirmedAt",
                table: "PaymentTransactions",
                column: "ConfirmedAt");

            // Lets the pending queue be read in CreatedAt order without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_PendingCloudNotifications_CreatedAt",
                table: "PendingCloudNotifications",
                column: "CreatedAt");

            // A payment is unique per device, sale and payment local id. Device D with sale S1 can
            // hold payment P1 once, while P1 under sale S2 is a separate allowed row; inserting
            // D/S1/P1 a second time fails.
            migrationBuilder.CreateIndex(
                name: "IX_SalePayments_DeviceMediaDrmId_SaleLocalId_PaymentLocalId",
                table: "SalePayments",
                columns: new[] { "DeviceMediaDrmId", "SaleLocalId", "PaymentLocalId" },
                unique: true);

            // Non-unique index; it backs the cascade from PairedDevices and lookups by device.
            migrationBuilder.CreateIndex(
                name: "IX_SaleRecords_DeviceMediaDrmId",
                table: "SaleRecords",
                column: "DeviceMediaDrmId");

            // Same role for SMS records: device lookups and the cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_SmsTransactionRecords_DeviceMediaDrmId",
                table: "SmsTransactionRecords",
                column: "DeviceMediaDrmId");

            // Each SmsHash may appear once. A second insert with the same hash fails the unique
            // constraint, which Entity Framework Core reports as a DbUpdateException on save.
            migrationBuilder.CreateIndex(
                name: "IX_SmsTransactionRecords_SmsHash",
                table: "SmsTransactionRecords",
                column: "SmsHash",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also drops its indexes, so Down needs no DropIndex calls.
            // Dependents are dropped before the tables they reference.
            migrationBuilder.DropTable(
                name: "CloudAccounts");

            migrationBuilder.DropTable(
                name: "CloudConfigs");

            migrationBuilder.DropTable(
                name: "DesktopConfigs");

            migrationBuilder.DropTable(
                name: "DesktopServiceOperationConfigs");

            // DesktopServices goes before DesktopOperators, because its foreign key points at that
            // table.
            migrationBuilder.DropTable(
                name: "DesktopServices");

            migrationBuilder.DropTable(
                name: "DesktopSmsPatterns");

            migrationBuilder.DropTable(
                name: "DesktopTariffBrackets");

            // DeviceSims goes before PairedDevices, because its foreign key points at that table.
            migrationBuilder.DropTable(
                name: "DeviceSims");

            migrationBuilder.DropTable(
                name: "ExportJobs");

            migrationBuilder.DropTable(
                name: "Notifications");

            migrationBuilder.DropTable(
                name: "PairingCodes");

            migrationBuilder.DropTable(
                name: "PaymentTransactions");

            migrationBuilder.DropTable(
                name: "PendingCloudNotifications");

            migrationBuilder.DropTable(
                name: "SalePayments");

            // SaleRecords references PairedDevices, so it has to go before that table.
            migrationBuilder.DropTable(
                name: "SaleRecords");

            // SmsTransactionRecords also references PairedDevices and is dropped before it.
            migrationBuilder.DropTable(
                name: "SmsTransactionRecords");

            // DesktopOperators is dropped only after DesktopServices, the one table that
            // references it.
            migrationBuilder.DropTable(
                name: "DesktopOperators");

            // PairedDevices is dropped last, after DeviceSims, SaleRecords and
            // SmsTransactionRecords, the three tables whose foreign keys point at it.
            migrationBuilder.DropTable(
                name: "PairedDevices");
        }
    }
}
