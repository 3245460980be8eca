/*
 * Builds the application's whole PostgreSQL schema through EF Core's migration API, for the
 * database that SelvoMexDbContext maps. Up first creates the tables that point at nothing, then
 * creates the remaining tables in an order where every foreign-key target already exists, with
 * keys and foreign keys declared inline. It adds the secondary indexes last, once every table is
 * in place. Every table gets an integer Id filled by a PostgreSQL identity column, with a primary
 * key on it. Each foreign key either cascades deletes or keeps the default no-action rule, which
 * makes a delete fail while referencing rows remain. A few unique indexes hold business keys such
 * as usernames, setting keys and per-year sequence counters.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace SelvoMex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SelvoMexDbContext))]
    [Migration("20260815122508_InitialSchema")]
    public partial class InitialSchema : Migration
    {
        /// <summary>
        /// Crée le schéma de départ ; le numéro de ticket, l'extension unaccent et les index
        /// d'intégrité viennent avec les migrations suivantes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Npgsql IdentityByDefaultColumn strategy emits GENERATED BY DEFAULT AS IDENTITY,
            // so an insert may also supply its own Id; PostgreSQL does not advance the identity
            // sequence for such rows, and a later generated Id can then collide. The owner is
            // stored as a type name plus an integer id rather than a foreign key. Any table can
            // therefore own attachments, but the database neither checks that the owner exists nor
            // removes attachments with it. SizeBytes is a 32-bit integer, so the largest size it
            // can hold is 2,147,483,647 bytes.
            migrationBuilder.CreateTable(
                name: "Attachment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OwnerEntityType = table.Column<string>(type: "text", nullable: false),
                    OwnerEntityId = table.Column<int>(type: "integer", nullable: false),
                    FileName = table.Column<string>(type: "text", nullable: false),
                    FilePath = table.Column<string>(type: "text", nullable: false),
                    MimeType = table.Column<string>(type: "text", nullable: false),
                    SizeBytes = table.Column<int>(type: "integer", nullable: false),
                    Sha256 = table.Column<string>(type: "text", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // Primary key constraints are named "PK_" plus the table name, and any
                    // operation that drops or renames one must use that exact name. The same
                    // pattern repeats for every table below.
                    table.PrimaryKey("PK_Attachment", x => x.Id);
                });

            // EntityId is text, unlike the integer ids elsewhere, so keys of any shape can be
            // logged. BeforeJson and AfterJson are plain text rather than jsonb, so PostgreSQL
            // neither validates their content nor lets JSON operators run on them without a cast.
            // UserId carries no foreign key, so deleting a User leaves its log rows untouched.
            migrationBuilder.CreateTable(
                name: "AuditLog",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EntityType = table.Column<string>(type: "text", nullable: false),
                    EntityId = table.Column<string>(type: "text", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    BeforeJson = table.Column<string>(type: "text", nullable: true),
                    AfterJson = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<int>(type: "integer", nullable: true),
                    WorkstationId = table.Column<string>(type: "text", nullable: true),
                    OccurredAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // With no index besides the primary key, filtering AuditLog by EntityType,
                    // EntityId or OccurredAtUtc scans the table.
                    table.PrimaryKey("PK_AuditLog", x => x.Id);
                });

            // Only StartedAtUtc, Success, TriggeredBy and LocalPath are required; FinishedAtUtc,
            // ExternalPath, SizeBytes, Sha256 and ErrorMessage may stay null. SizeBytes is a
            // 32-bit integer, so a backup larger than 2,147,483,647 bytes cannot be recorded in
            // it. TriggeredBy is a bare integer with no check constraint, so the database accepts
            // any value.
            migrationBuilder.CreateTable(
                name: "Backup",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    StartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FinishedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Success = table.Column<bool>(type: "boolean", nullable: false),
                    TriggeredBy = table.Column<int>(type: "integer", nullable: false),
                    LocalPath = table.Column<string>(type: "text", nullable: false),
                    ExternalPath = table.Column<string>(type: "text", nullable: true),
                    SizeBytes = table.Column<int>(type: "integer", nullable: true),
                    Sha256 = table.Column<string>(type: "text", nullable: true),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Backup", x => x.Id);
                });

            // ClosureDate uses the PostgreSQL date type, which holds a day with no time or zone.
            // TotalAmount is a 64-bit integer, so amounts are exact but carry no fractional part.
            // The filtered unique index created further down lets the same ClosureDate recur, as
            // long as at most one of those rows has IsReversed false.
            migrationBuilder.CreateTable(
                name: "CashClosure",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ClosureDate = table.Column<DateOnly>(type: "date", nullable: false),
                    TotalAmount = table.Column<long>(type: "bigint", nullable: false),
                    LineCount = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsReversed = table.Column<bool>(type: "boolean", nullable: false),
                    ReversedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashClosure", x => x.Id);
                });

            // The money columns are 64-bit integers and exact, while Rate is double precision, a
            // binary float, so a rate such as 0.15 is not stored exactly. No index limits the rows
            // per Year, so the database accepts several assessments for the same year. PaymentDate
            // and Reference are the only optional columns.
            migrationBuilder.CreateTable(
                name: "CasnosAssessment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Year = table.Column<int>(type: "integer", nullable: false),
                    DeclaredIncome = table.Column<long>(type: "bigint", nullable: false),
                    RetainedBase = table.Column<long>(type: "bigint", nullable: false),
                    Rate = table.Column<double>(type: "double precision", nullable: false),
                    AmountDue = table.Column<long>(type: "bigint", nullable: false),
                    AmountPaid = table.Column<long>(type: "bigint", nullable: false),
                    PaymentDate = table.Column<DateOnly>(type: "date", nullable: true),
                    Reference = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CasnosAssessment", x => x.Id);
                });

            // Day is required while Month and ApplicableRegime are nullable. Periodicity and
            // ApplicableRegime are integers with no check constraint. Code has no unique index in
            // this schema, so two rules may share a code. FiscalEvent links back here with a
            // no-action foreign key.
            migrationBuilder.CreateTable(
                name: "DeadlineRule",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "text", nullable: false),
                    LabelFr = table.Column<string>(type: "text", nullable: false),
                    LabelAr = table.Column<string>(type: "text", nullable: false),
                    Periodicity = table.Column<int>(type: "integer", nullable: false),
                    Day = table.Column<int>(type: "integer", nullable: false),
                    Month = table.Column<int>(type: "integer", nullable: true),
                    ApplicableRegime = table.Column<int>(type: "integer", nullable: true),
                    DefaultLeadDays = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeadlineRule", x => x.Id);
                });

            // Price is a 64-bit integer. PerformedAct and TreatmentPlanItem point here with
            // cascading deletes, while InvoiceLine and QuoteLine use no action. Deleting an act
            // therefore removes its performed and planned uses, but it fails while any invoice or
            // quote line still names it. Code is not unique at the database level.
            migrationBuilder.CreateTable(
                name: "DentalAct",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "text", nullable: false),
                    LabelFr = table.Column<string>(type: "text", nullable: false),
                    LabelAr = table.Column<string>(type: "text", nullable: false),
                    Category = table.Column<int>(type: "integer", nullable: false),
                    Price = table.Column<long>(type: "bigint", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DentalAct", x => x.Id);
                });

            // Inn is matched by text and is not a foreign key to Medication. No check constraint
            // keeps MinWeightKg at or below MaxWeightKg, or MgPerKgPerDayMin at or below
            // MgPerKgPerDayMax. All the doses and weights are double precision, and MaxMgPerDay is
            // the only optional number.
            migrationBuilder.CreateTable(
                name: "DoseCalculatorRule",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Inn = table.Column<string>(type: "text", nullable: false),
                    Route = table.Column<int>(type: "integer", nullable: false),
                    ConcentrationLabel = table.Column<string>(type: "text", nullable: false),
                    ConcentrationMgPerMl = table.Column<double>(type: "double precision", nullable: false),
                    MinWeightKg = table.Column<double>(type: "double precision", nullable: false),
                    MaxWeightKg = table.Column<double>(type: "double precision", nullable: false),
                    MgPerKgPerDayMin = table.Column<double>(type: "double precision", nullable: false),
                    MgPerKgPerDayMax = table.Column<double>(type: "double precision", nullable: false),
                    DosesPerDay = table.Column<int>(type: "integer", nullable: false),
                    MaxMgPerDay = table.Column<double>(type: "double precision", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DoseCalculatorRule", x => x.Id);
                });

            // PostSalary and Allowances are exact 64-bit integers. SocialSecurityNumber may be
            // null. Deleting an employee cascades to every Payslip row that references it.
            migrationBuilder.CreateTable(
                name: "Employee",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LastName = table.Column<string>(type: "text", nullable: false),
                    FirstName = table.Column<string>(type: "text", nullable: false),
                    Position = table.Column<string>(type: "text", nullable: false),
                    SocialSecurityNumber = table.Column<string>(type: "text", nullable: true),
                    HireDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PostSalary = table.Column<long>(type: "bigint", nullable: false),
                    Allowances = table.Column<long>(type: "bigint", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Employee", x => x.Id);
                });

            // DisplayOrder has no unique index, so two categories may share a position. Deleting a
            // category cascades to its ExpenseEntry and RecurringExpenseTemplate rows. That delete
            // still fails if one of those expense entries is referenced by a WorkOrder or by
            // another entry's reversal link.
            migrationBuilder.CreateTable(
                name: "ExpenseCategory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LabelFr = table.Column<string>(type: "text", nullable: false),
                    LabelAr = table.Column<string>(type: "text", nullable: false),
                    IsDeductibleByDefault = table.Column<bool>(type: "boolean", nullable: false),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false),
                    IsSystem = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseCategory", x => x.Id);
                });

            // PeriodStart and PeriodEnd are plain dates with no check that the start precedes the
            // end. Format is an unconstrained integer. FilePath is required text, and nothing ties
            // it to a file that exists.
            migrationBuilder.CreateTable(
                name: "ExportBatch",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PeriodStart = table.Column<DateOnly>(type: "date", nullable: false),
                    PeriodEnd = table.Column<DateOnly>(type: "date", nullable: false),
                    Format = table.Column<int>(type: "integer", nullable: false),
                    FilePath = table.Column<string>(type: "text", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExportBatch", x => x.Id);
                });

            // The only columns are Year and Month, with no unique index and no range check. The
            // database therefore accepts duplicate (Year, Month) pairs and values outside 1 to 12.
            migrationBuilder.CreateTable(
                name: "FiscalPeriodLock",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Year = table.Column<int>(type: "integer", nullable: false),
                    Month = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalPeriodLock", x => x.Id);
                });

            // Several profiles can coexist, each marked by an EffectiveFrom date. Nif, Nis,
            // TaxArticle and TaxOffice are optional. Regime and CnasPeriodicity are unconstrained
            // integers. Deleting a profile cascades to its Declaration rows, and from there to
            // their G50Line rows.
            migrationBuilder.CreateTable(
                name: "FiscalProfile",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BusinessName = table.Column<string>(type: "text", nullable: false),
                    Nif = table.Column<string>(type: "text", nullable: true),
                    Nis = table.Column<string>(type: "text", nullable: true),
                    TaxArticle = table.Column<string>(type: "text", nullable: true),
                    TaxOffice = table.Column<string>(type: "text", nullable: true),
                    Regime = table.Column<int>(type: "integer", nullable: false),
                    IsVatLiable = table.Column<bool>(type: "boolean", nullable: false),
                    EmployeeCount = table.Column<int>(type: "integer", nullable: false),
                    CnasPeriodicity = table.Column<int>(type: "integer", nullable: false),
                    EffectiveFrom = table.Column<DateOnly>(type: "date", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalProfile", x => x.Id);
                });

            // AcquisitionValue is an exact 64-bit integer and DurationYears is an integer with no
            // lower bound. DisposalDate stays null until it is set. CreatedByUserId has no foreign
            // key to User.
            migrationBuilder.CreateTable(
                name: "FixedAsset",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Label = table.Column<string>(type: "text", nullable: false),
                    AcquisitionDate = table.Column<DateOnly>(type: "date", nullable: false),
                    AcquisitionValue = table.Column<long>(type: "bigint", nullable: false),
                    DurationYears = table.Column<int>(type: "integer", nullable: false),
                    DisposalDate = table.Column<DateOnly>(type: "date", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FixedAsset", x => x.Id);
                });

            // A row applies between StartDate and an optional EndDate, and covers amounts from
            // LowerBound up to an optional UpperBound. Rate is double precision while the bounds
            // are exact integers. No constraint stops two brackets from overlapping in amount or
            // in validity period.
            migrationBuilder.CreateTable(
                name: "IrgBracket",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LowerBound = table.Column<long>(type: "bigint", nullable: false),
                    UpperBound = table.Column<long>(type: "bigint", nullable: true),
                    Rate = table.Column<double>(type: "double precision", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IrgBracket", x => x.Id);
                });

            // The column names From and To are reserved words in PostgreSQL. EF quotes them in the
            // SQL it generates, but any raw SQL must write "From" and "To" with double quotes and
            // this exact casing. Withholding is an exact 64-bit integer, and To and EndDate are
            // the only optional columns.
            migrationBuilder.CreateTable(
                name: "IrgSalaryScale",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    From = table.Column<long>(type: "bigint", nullable: false),
                    To = table.Column<long>(type: "bigint", nullable: true),
                    Withholding = table.Column<long>(type: "bigint", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IrgSalaryScale", x => x.Id);
                });

            // Name is required and Phone, Address and Notes are optional. Deleting a laboratory
            // cascades to every WorkOrder that references it.
            migrationBuilder.CreateTable(
                name: "Laboratory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Laboratory", x => x.Id);
                });

            // Inn, Form and Strength are required text, while Packaging and AllergyFamily may be
            // null. PrescriptionLine and PrescriptionTemplateLine reference this table with no
            // action, so a medication cannot be deleted while any line still uses it.
            migrationBuilder.CreateTable(
                name: "Medication",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    CommercialName = table.Column<string>(type: "text", nullable: false),
                    Inn = table.Column<string>(type: "text", nullable: false),
                    Form = table.Column<string>(type: "text", nullable: false),
                    Strength = table.Column<string>(type: "text", nullable: false),
                    Packaging = table.Column<string>(type: "text", nullable: true),
                    AllergyFamily = table.Column<string>(type: "text", nullable: true),
                    IsCustom = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Medication", x => x.Id);
                });

            // Inn is required, but TargetInn and TargetHistoryType are both optional. No check
            // constraint requires either of them to be set. Severity is an unconstrained integer.
            // MessageFr and MessageAr must both be present.
            migrationBuilder.CreateTable(
                name: "MedicationAlertRule",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Inn = table.Column<string>(type: "text", nullable: false),
                    TargetInn = table.Column<string>(type: "text", nullable: true),
                    TargetHistoryType = table.Column<int>(type: "integer", nullable: true),
                    Severity = table.Column<int>(type: "integer", nullable: false),
                    MessageFr = table.Column<string>(type: "text", nullable: false),
                    MessageAr = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MedicationAlertRule", x => x.Id);
                });

            // ReminderId is a nullable integer with no foreign key, so it is not checked against
            // Reminder. SnoozedUntil is timestamp without time zone, which stores a clock reading
            // with no offset, while CreatedAtUtc is timestamp with time zone. The two cannot be
            // compared directly without a conversion. RestrictedToRoles is free text.
            migrationBuilder.CreateTable(
                name: "Notification",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ReminderId = table.Column<int>(type: "integer", nullable: true),
                    Category = table.Column<int>(type: "integer", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SnoozedUntil = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    IsPersistent = table.Column<bool>(type: "boolean", nullable: false),
                    RestrictedToRoles = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Notification", x => x.Id);
                });

            // Role and AccessLevel are integers, and ModuleCode is text. The unique index added
            // below allows at most one row for each (Role, ModuleCode) pair.
            migrationBuilder.CreateTable(
                name: "Permission",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    ModuleCode = table.Column<string>(type: "text", nullable: false),
                    AccessLevel = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Permission", x => x.Id);
                });

            // Appointment, Consultation and Prescription reference a practitioner with cascading
            // deletes. Patient, User and RevenueEntry reference it with no action. A practitioner
            // still linked to a patient, user or revenue entry therefore cannot be deleted, and
            // one that can be deleted takes its appointments, consultations and prescriptions with
            // it.
            migrationBuilder.CreateTable(
                name: "Practitioner",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Specialty = table.Column<string>(type: "text", nullable: true),
                    ColorHex = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Practitioner", x => x.Id);
                });

            // Holds only a name, an active flag and audit columns. Deleting a template cascades to
            // its PrescriptionTemplateLine rows.
            migrationBuilder.CreateTable(
                name: "PrescriptionTemplate",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrescriptionTemplate", x => x.Id);
                });

            // PatientId and SourceEntityId are nullable integers with no foreign key, so the
            // documents they point at are not checked. Number is nullable, and the (Type, Number)
            // index added below is not unique. PayloadJson and FilePath are both optional text.
            migrationBuilder.CreateTable(
                name: "PrintableDocument",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Number = table.Column<string>(type: "text", nullable: true),
                    PatientId = table.Column<int>(type: "integer", nullable: true),
                    SourceEntityType = table.Column<string>(type: "text", nullable: false),
                    SourceEntityId = table.Column<int>(type: "integer", nullable: true),
                    Language = table.Column<int>(type: "integer", nullable: false),
                    PayloadJson = table.Column<string>(type: "text", nullable: true),
                    FilePath = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintableDocument", x => x.Id);
                });

            // LinkedEntityType and LinkedEntityId form an untyped link to any row, with no foreign
            // key behind it. DueDate is a date and LeadDays is an integer with no bound. IsDone
            // and IsActive are separate required flags.
            migrationBuilder.CreateTable(
                name: "Reminder",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Category = table.Column<int>(type: "integer", nullable: false),
                    Title = table.Column<string>(type: "text", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    LeadDays = table.Column<int>(type: "integer", nullable: false),
                    IsDone = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    LinkedEntityType = table.Column<string>(type: "text", nullable: true),
                    LinkedEntityId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reminder", x => x.Id);
                });

            // The unique index on (Code, Year) allows one row per code per year. The same Code may
            // appear again under a different Year, but a second row with the same pair fails.
            // NextNumber is a 32-bit integer. The index keeps rows distinct but does not itself
            // serialize concurrent increments of NextNumber.
            migrationBuilder.CreateTable(
                name: "Sequence",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Year = table.Column<int>(type: "integer", nullable: false),
                    NextNumber = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sequence", x => x.Id);
                });

            // Key is unique through the index below, and both Key and Value are required text, so
            // a missing setting has no row rather than a null value. UpdatedAtUtc is required.
            migrationBuilder.CreateTable(
                name: "Setting",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Key = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Setting", x => x.Id);
                });

            // Code is made unique by the index below. BodyFr and BodyAr must both be present.
            // SmsMessage references this table with no action, so a template with sent messages
            // cannot be deleted.
            migrationBuilder.CreateTable(
                name: "SmsTemplate",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    BodyFr = table.Column<string>(type: "text", nullable: false),
                    BodyAr = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SmsTemplate", x => x.Id);
                });

            // Quantity and AlertThreshold are double precision, so fractional quantities are
            // accepted, with binary-float rounding. UnitCost is an optional exact 64-bit integer.
            // Deleting an item cascades to its StockMovement and StockTakeLine rows.
            migrationBuilder.CreateTable(
                name: "StockItem",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Category = table.Column<int>(type: "integer", nullable: false),
                    Unit = table.Column<string>(type: "text", nullable: false),
                    Quantity = table.Column<double>(type: "double precision", nullable: false),
                    AlertThreshold = table.Column<double>(type: "double precision", nullable: false),
                    ExpiryDate = table.Column<DateOnly>(type: "date", nullable: true),
                    UnitCost = table.Column<long>(type: "bigint", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockItem", x => x.Id);
                });

            // TakeDate is a date and Status is an unconstrained integer. Deleting a stock take
            // cascades to its StockTakeLine rows.
            migrationBuilder.CreateTable(
                name: "StockTake",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TakeDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockTake", x => x.Id);
                });

            // ExpenseEntry and RecurringExpenseTemplate reference a supplier with no action, so a
            // supplier named by either cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Supplier",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Supplier", x => x.Id);
                });

            // Value is numeric with no precision or scale, so PostgreSQL stores it exactly as
            // given, unlike the double precision rates in other tables. A parameter is valid from
            // StartDate to an optional EndDate. No constraint keeps two rows with the same Code
            // from overlapping in time.
            migrationBuilder.CreateTable(
                name: "TaxParameter",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Code = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<decimal>(type: "numeric", nullable: false),
                    Unit = table.Column<int>(type: "integer", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: true),
                    Comment = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaxParameter", x => x.Id);
                });

            // Holds names in two languages. Patient references this table with no action, so a
            // wilaya assigned to any patient cannot be deleted.
            migrationBuilder.CreateTable(
                name: "Wilaya",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    NameFr = table.Column<string>(type: "text", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Wilaya", x => x.Id);
                });

            // Created after DeadlineRule because its foreign key needs that table to exist.
            // DeadlineRuleId is optional, so an event can exist without a rule.
            migrationBuilder.CreateTable(
                name: "FiscalEvent",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeadlineRuleId = table.Column<int>(type: "integer", nullable: true),
                    Title = table.Column<string>(type: "text", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    LeadDays = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalEvent", x => x.Id);
                    // No onDelete is given, so MigrationBuilder uses NoAction. Deleting a
                    // DeadlineRule fails while any event still points at it, and events with a
                    // null DeadlineRuleId are unaffected.
                    table.ForeignKey(
                        name: "FK_FiscalEvent_DeadlineRule_DeadlineRuleId",
                        column: x => x.DeadlineRuleId,
                        principalTable: "DeadlineRule",
                        principalColumn: "Id");
                });

            // All the amount columns are exact 64-bit integers. Nothing in the schema ties NetPay
            // or the base columns to the other amounts. No unique index limits an employee to one
            // payslip per (Year, Month).
            migrationBuilder.CreateTable(
                name: "Payslip",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EmployeeId = table.Column<int>(type: "integer", nullable: false),
                    Year = table.Column<int>(type: "integer", nullable: false),
                    Month = table.Column<int>(type: "integer", nullable: false),
                    GrossSalary = table.Column<long>(type: "bigint", nullable: false),
                    CnasBase = table.Column<long>(type: "bigint", nullable: false),
                    CnasEmployee = table.Column<long>(type: "bigint", nullable: false),
                    CnasEmployer = table.Column<long>(type: "bigint", nullable: false),
                    IrgBase = table.Column<long>(type: "bigint", nullable: false),
                    IrgWithheld = table.Column<long>(type: "bigint", nullable: false),
                    NetPay = table.Column<long>(type: "bigint", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    UsedFallbackScale = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payslip", x => x.Id);
                    // Cascade means deleting an Employee also deletes all of that employee's
                    // payslips in the same statement.
                    table.ForeignKey(
                        name: "FK_Payslip_Employee_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employee",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PeriodKey is free text and Type and Status are unconstrained integers. FiledDate and
            // PaidDate stay null until they are set. TotalAmount is an exact 64-bit integer.
            migrationBuilder.CreateTable(
                name: "Declaration",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    PeriodKey = table.Column<string>(type: "text", nullable: false),
                    FiscalProfileId = table.Column<int>(type: "integer", nullable: false),
                    TotalAmount = table.Column<long>(type: "bigint", nullable: false),
                    PayloadJson = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    FiledDate = table.Column<DateOnly>(type: "date", nullable: true),
                    PaidDate = table.Column<DateOnly>(type: "date", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Declaration", x => x.Id);
                    // Deleting a FiscalProfile removes its declarations, and through G50Line's own
                    // cascade, their lines as well.
                    table.ForeignKey(
                        name: "FK_Declaration_FiscalProfile_FiscalProfileId",
                        column: x => x.FiscalProfileId,
                        principalTable: "FiscalProfile",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // User is a reserved word in PostgreSQL. EF quotes the table name, but raw SQL must
            // write "User" with double quotes, because an unquoted user returns the session's user
            // name instead. Username is unique through the index below. PostgreSQL compares text
            // case-sensitively, so "Admin" and "admin" count as different names.
            migrationBuilder.CreateTable(
                name: "User",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Username = table.Column<string>(type: "text", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    PractitionerId = table.Column<int>(type: "integer", nullable: true),
                    PreferredLanguage = table.Column<int>(type: "integer", nullable: false),
                    PreferredTheme = table.Column<int>(type: "integer", nullable: false),
                    ForcePasswordChange = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    LastLoginAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // Created after Practitioner so that the PractitionerId foreign key below has
                    // a target.
                    table.PrimaryKey("PK_User", x => x.Id);
                    // PractitionerId is optional and has no delete action, so a practitioner
                    // linked to a user account cannot be deleted while that link remains.
                    table.ForeignKey(
                        name: "FK_User_Practitioner_PractitionerId",
                        column: x => x.PractitionerId,
                        principalTable: "Practitioner",
                        principalColumn: "Id");
                });

            // A line names either a Medication or FreeText; both are nullable, and no check
            // constraint requires one of them. Dosage is required. DisplayOrder is not unique
            // within a template.
            migrationBuilder.CreateTable(
                name: "PrescriptionTemplateLine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PrescriptionTemplateId = table.Column<int>(type: "integer", nullable: false),
                    MedicationId = table.Column<int>(type: "integer", nullable: true),
                    FreeText = table.Column<string>(type: "text", nullable: true),
                    Dosage = table.Column<string>(type: "text", nullable: false),
                    DurationDays = table.Column<int>(type: "integer", nullable: true),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrescriptionTemplateLine", x => x.Id);
                    // No action: a Medication used by a template line cannot be deleted until the
                    // line is removed or unlinked.
                    table.ForeignKey(
                        name: "FK_PrescriptionTemplateLine_Medication_MedicationId",
                        column: x => x.MedicationId,
                        principalTable: "Medication",
                        principalColumn: "Id");
                    // The constraint name is spelled with a trailing tilde exactly as given, and
                    // any later drop or rename must match that string. Deleting a
                    // PrescriptionTemplate cascades to its lines.
                    table.ForeignKey(
                        name: "FK_PrescriptionTemplateLine_PrescriptionTemplate_PrescriptionT~",
                        column: x => x.PrescriptionTemplateId,
                        principalTable: "PrescriptionTemplate",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // MovedAt is timestamp without time zone, a clock reading with no offset, while
            // CreatedAtUtc is an absolute instant. Quantity is double precision and can be
            // negative, since no check constraint limits it. Type is an unconstrained integer.
            migrationBuilder.CreateTable(
                name: "StockMovement",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    StockItemId = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Quantity = table.Column<double>(type: "double precision", nullable: false),
                    MovedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockMovement", x => x.Id);
                    // Deleting a StockItem cascades to its movements, so its movement history goes
                    // with it.
                    table.ForeignKey(
                        name: "FK_StockMovement_StockItem_StockItemId",
                        column: x => x.StockItemId,
                        principalTable: "StockItem",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // TheoreticalQty is required and CountedQty may be null. Nothing in the schema stops
            // the same StockItem from appearing twice in one StockTake.
            migrationBuilder.CreateTable(
                name: "StockTakeLine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    StockTakeId = table.Column<int>(type: "integer", nullable: false),
                    StockItemId = table.Column<int>(type: "integer", nullable: false),
                    TheoreticalQty = table.Column<double>(type: "double precision", nullable: false),
                    CountedQty = table.Column<double>(type: "double precision", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockTakeLine", x => x.Id);
                    // Cascade: deleting a StockItem removes its lines from every stock take.
                    table.ForeignKey(
                        name: "FK_StockTakeLine_StockItem_StockItemId",
                        column: x => x.StockItemId,
                        principalTable: "StockItem",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a StockTake removes its lines. A line can thus be deleted
                    // along either path, which PostgreSQL accepts.
                    table.ForeignKey(
                        name: "FK_StockTakeLine_StockTake_StockTakeId",
                        column: x => x.StockTakeId,
                        principalTable: "StockTake",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AmountTtc and VatDeductible are exact 64-bit integers. ExpenseCategoryId is
            // required, while SupplierId and ReversalOfExpenseEntryId are optional. IsLocked is an
            // ordinary column, and nothing in the schema blocks changes to a locked row.
            migrationBuilder.CreateTable(
                name: "ExpenseEntry",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EntryDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: true),
                    PieceRef = table.Column<string>(type: "text", nullable: true),
                    AmountTtc = table.Column<long>(type: "bigint", nullable: false),
                    VatDeductible = table.Column<long>(type: "bigint", nullable: false),
                    ExpenseCategoryId = table.Column<int>(type: "integer", nullable: false),
                    SupplierId = table.Column<int>(type: "integer", nullable: true),
                    IsDeductible = table.Column<bool>(type: "boolean", nullable: false),
                    IsLocked = table.Column<bool>(type: "boolean", nullable: false),
                    ReversalOfExpenseEntryId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseEntry", x => x.Id);
                    // Cascade: deleting an ExpenseCategory deletes its entries in the same
                    // statement. That delete fails if a deleted entry is still referenced by a
                    // WorkOrder, or by a reversal entry that the cascade does not remove.
                    table.ForeignKey(
                        name: "FK_ExpenseEntry_ExpenseCategory_ExpenseCategoryId",
                        column: x => x.ExpenseCategoryId,
                        principalTable: "ExpenseCategory",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Self-reference with no action: an entry that another entry reverses cannot
                    // be deleted while the reversing entry exists. PostgreSQL checks no-action
                    // keys at the end of the statement, so deleting both rows in one statement is
                    // accepted.
                    table.ForeignKey(
                        name: "FK_ExpenseEntry_ExpenseEntry_ReversalOfExpenseEntryId",
                        column: x => x.ReversalOfExpenseEntryId,
                        principalTable: "ExpenseEntry",
                        principalColumn: "Id");
                    // No action: a Supplier cannot be deleted while any expense entry names it,
                    // and entries with a null SupplierId are unaffected.
                    table.ForeignKey(
                        name: "FK_ExpenseEntry_Supplier_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Supplier",
                        principalColumn: "Id");
                });

            // DayOfMonth is an integer with no range check, so values such as 0 or 31 are stored
            // as given. LastGeneratedPeriod is free text and may be null. AmountTtc is an exact
            // 64-bit integer.
            migrationBuilder.CreateTable(
                name: "RecurringExpenseTemplate",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Label = table.Column<string>(type: "text", nullable: false),
                    AmountTtc = table.Column<long>(type: "bigint", nullable: false),
                    ExpenseCategoryId = table.Column<int>(type: "integer", nullable: false),
                    SupplierId = table.Column<int>(type: "integer", nullable: true),
                    DayOfMonth = table.Column<int>(type: "integer", nullable: false),
                    LastGeneratedPeriod = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecurringExpenseTemplate", x => x.Id);
                    // Cascade: deleting an ExpenseCategory also deletes the recurring templates
                    // filed under it.
                    table.ForeignKey(
                        name: "FK_RecurringExpenseTemplate_ExpenseCategory_ExpenseCategoryId",
                        column: x => x.ExpenseCategoryId,
                        principalTable: "ExpenseCategory",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action: a Supplier named by a recurring template cannot be deleted until
                    // the template is unlinked or removed.
                    table.ForeignKey(
                        name: "FK_RecurringExpenseTemplate_Supplier_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Supplier",
                        principalColumn: "Id");
                });

            // Phone and Barcode are required, but Barcode has no unique index here. IsDeleted,
            // DeletedAtUtc and DeletedByUserId are plain columns, and a hard delete of the row
            // still triggers the cascades. Deleting a patient cascades to appointments,
            // consultations, invoices, prescriptions, receivables, payments, plans, quotes,
            // images, tooth records, work orders and queue entries. It fails while SmsMessage or
            // RevenueEntry rows, which use no action, still point at the patient.
            migrationBuilder.CreateTable(
                name: "Patient",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    LastName = table.Column<string>(type: "text", nullable: false),
                    FirstName = table.Column<string>(type: "text", nullable: false),
                    Gender = table.Column<int>(type: "integer", nullable: true),
                    BirthDate = table.Column<DateOnly>(type: "date", nullable: true),
                    IsBirthDateEstimated = table.Column<bool>(type: "boolean", nullable: false),
                    Phone = table.Column<string>(type: "text", nullable: false),
                    Phone2 = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    WilayaId = table.Column<int>(type: "integer", nullable: true),
                    PractitionerId = table.Column<int>(type: "integer", nullable: true),
                    BloodType = table.Column<string>(type: "text", nullable: true),
                    NationalId = table.Column<string>(type: "text", nullable: true),
                    Barcode = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    SmsLanguage = table.Column<int>(type: "integer", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // Patient is created after Practitioner and Wilaya, the two tables it
                    // references.
                    table.PrimaryKey("PK_Patient", x => x.Id);
                    // Optional link with no action: a practitioner assigned to any patient cannot
                    // be deleted while that assignment remains.
                    table.ForeignKey(
                        name: "FK_Patient_Practitioner_PractitionerId",
                        column: x => x.PractitionerId,
                        principalTable: "Practitioner",
                        principalColumn: "Id");
                    // Optional link with no action: a Wilaya cannot be deleted while patients
                    // reference it.
                    table.ForeignKey(
                        name: "FK_Patient_Wilaya_WilayaId",
                        column: x => x.WilayaId,
                        principalTable: "Wilaya",
                        principalColumn: "Id");
                });

            // Base and Amount are exact 64-bit integers, while Rate is an optional double. The
            // schema does not tie Amount to Base times Rate. RubricCode is not unique within a
            // declaration.
            migrationBuilder.CreateTable(
                name: "G50Line",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeclarationId = table.Column<int>(type: "integer", nullable: false),
                    RubricCode = table.Column<string>(type: "text", nullable: false),
                    LabelFr = table.Column<string>(type: "text", nullable: false),
                    Base = table.Column<long>(type: "bigint", nullable: false),
                    Rate = table.Column<double>(type: "double precision", nullable: true),
                    Amount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_G50Line", x => x.Id);
                    // Cascade: deleting a Declaration removes all of its G50 lines.
                    table.ForeignKey(
                        name: "FK_G50Line_Declaration_DeclarationId",
                        column: x => x.DeclarationId,
                        principalTable: "Declaration",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // StartAt and EndAt are timestamp without time zone, so they store clock readings with
            // no offset. No constraint requires StartAt to come before EndAt or prevents
            // overlapping appointments for one practitioner. PatientId and PractitionerId are both
            // required.
            migrationBuilder.CreateTable(
                name: "Appointment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    PractitionerId = table.Column<int>(type: "integer", nullable: false),
                    StartAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    EndAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ReminderOptIn = table.Column<bool>(type: "boolean", nullable: false),
                    CancelReason = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Appointment must exist before WaitingQueueEntry and TreatmentSession, which
                    // reference it.
                    table.PrimaryKey("PK_Appointment", x => x.Id);
                    // Cascade: deleting a Patient deletes the patient's appointments.
                    // TreatmentSession and WaitingQueueEntry reference appointments with no
                    // action, so the delete fails if a session or queue entry outside the cascade
                    // still points at one of them.
                    table.ForeignKey(
                        name: "FK_Appointment_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a Practitioner deletes that practitioner's appointments,
                    // and PostgreSQL accepts this second cascade path into the same table.
                    table.ForeignKey(
                        name: "FK_Appointment_Practitioner_PractitionerId",
                        column: x => x.PractitionerId,
                        principalTable: "Practitioner",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Number is required text, but it has no unique index in this schema. TotalAmount is
            // an exact 64-bit integer, and nothing ties it to the sum of the InvoiceLine totals.
            migrationBuilder.CreateTable(
                name: "Invoice",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Number = table.Column<string>(type: "text", nullable: false),
                    IssuedDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    TotalAmount = table.Column<long>(type: "bigint", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Invoice", x => x.Id);
                    // Cascade: deleting a Patient deletes the patient's invoices, and through
                    // InvoiceLine's cascade, their lines as well.
                    table.ForeignKey(
                        name: "FK_Invoice_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsCritical is a required flag. Type is an unconstrained integer and Label is
            // required.
            migrationBuilder.CreateTable(
                name: "MedicalHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: false),
                    IsCritical = table.Column<bool>(type: "boolean", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MedicalHistory", x => x.Id);
                    // Cascade: a patient's medical history rows are deleted with the patient.
                    table.ForeignKey(
                        name: "FK_MedicalHistory_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConsultationId is a nullable integer with no foreign key, so it is not checked
            // against Consultation. PatientWeightKg is an optional double. Number is required but
            // not unique here.
            migrationBuilder.CreateTable(
                name: "Prescription",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Number = table.Column<string>(type: "text", nullable: false),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    PractitionerId = table.Column<int>(type: "integer", nullable: false),
                    ConsultationId = table.Column<int>(type: "integer", nullable: true),
                    IssuedDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PatientWeightKg = table.Column<double>(type: "double precision", nullable: true),
                    Language = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Prescription must exist before PrescriptionLine, which references it.
                    table.PrimaryKey("PK_Prescription", x => x.Id);
                    // Cascade: deleting a Patient removes the patient's prescriptions and, through
                    // PrescriptionLine's cascade, their lines.
                    table.ForeignKey(
                        name: "FK_Prescription_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a Practitioner also removes the prescriptions written
                    // under that practitioner.
                    table.ForeignKey(
                        name: "FK_Prescription_Practitioner_PractitionerId",
                        column: x => x.PractitionerId,
                        principalTable: "Practitioner",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index on PatientId below allows at most one receivable per patient.
            // OutstandingBalance and WrittenOffAmount are exact 64-bit integers with no sign
            // check. WrittenOffByUserId has no foreign key.
            migrationBuilder.CreateTable(
                name: "Receivable",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    OutstandingBalance = table.Column<long>(type: "bigint", nullable: false),
                    WrittenOffAmount = table.Column<long>(type: "bigint", nullable: false),
                    WrittenOffAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    WrittenOffByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Receivable", x => x.Id);
                    // Cascade: deleting a Patient deletes the receivable, and through Payment's
                    // cascade, its payments. PaymentSchedule references Receivable with no action,
                    // so the delete fails while a schedule still points at the receivable.
                    table.ForeignKey(
                        name: "FK_Receivable_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PhoneNumber and Body are stored on the message itself, so a message does not depend
            // on the patient's current phone or on the template text. RetryCount is an integer
            // with no bound. LinkedEntityType and LinkedEntityId form an untyped link with no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "SmsMessage",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: true),
                    PhoneNumber = table.Column<string>(type: "text", nullable: false),
                    Body = table.Column<string>(type: "text", nullable: false),
                    SmsTemplateId = table.Column<int>(type: "integer", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    FailureReason = table.Column<string>(type: "text", nullable: true),
                    RetryCount = table.Column<int>(type: "integer", nullable: false),
                    LinkedEntityType = table.Column<string>(type: "text", nullable: true),
                    LinkedEntityId = table.Column<int>(type: "integer", nullable: true),
                    SentAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // SmsMessage is created after both Patient and SmsTemplate, the two tables it
                    // references.
                    table.PrimaryKey("PK_SmsMessage", x => x.Id);
                    // No action on an optional link: deleting a Patient fails while any SMS
                    // message still references that patient, because messages are not part of the
                    // patient cascade.
                    table.ForeignKey(
                        name: "FK_SmsMessage_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id");
                    // No action: a template cannot be deleted while messages still reference it.
                    table.ForeignKey(
                        name: "FK_SmsMessage_SmsTemplate_SmsTemplateId",
                        column: x => x.SmsTemplateId,
                        principalTable: "SmsTemplate",
                        principalColumn: "Id");
                });

            // ConsentAtUtc and ConsentByUserId stay null until they are set. Status is an
            // unconstrained integer.
            migrationBuilder.CreateTable(
                name: "TreatmentPlan",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ConsentAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ConsentByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // TreatmentPlan must exist before Quote, TreatmentSession and
                    // TreatmentPlanItem, which reference it.
                    table.PrimaryKey("PK_TreatmentPlan", x => x.Id);
                    // Cascade: deleting a Patient deletes the patient's plans, which in turn
                    // cascade to their sessions and items.
                    table.ForeignKey(
                        name: "FK_TreatmentPlan_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action: a User who recorded a consent cannot be deleted while any plan
                    // points at that user.
                    table.ForeignKey(
                        name: "FK_TreatmentPlan_User_ConsentByUserId",
                        column: x => x.ConsentByUserId,
                        principalTable: "User",
                        principalColumn: "Id");
                });

            // TreatmentSessionId is a nullable integer with no foreign key, so it is not checked
            // against TreatmentSession. TeethFdi, Shade and Material are free text. PromisedDate
            // is required, while SentAt, ReceivedAt and PlacedAt are optional dates. Cost is an
            // exact 64-bit integer.
            migrationBuilder.CreateTable(
                name: "WorkOrder",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Number = table.Column<string>(type: "text", nullable: false),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    LaboratoryId = table.Column<int>(type: "integer", nullable: false),
                    TreatmentSessionId = table.Column<int>(type: "integer", nullable: true),
                    WorkType = table.Column<string>(type: "text", nullable: false),
                    Material = table.Column<string>(type: "text", nullable: true),
                    Shade = table.Column<string>(type: "text", nullable: true),
                    TeethFdi = table.Column<string>(type: "text", nullable: true),
                    ImpressionDate = table.Column<DateOnly>(type: "date", nullable: true),
                    PromisedDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Cost = table.Column<long>(type: "bigint", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SentAt = table.Column<DateOnly>(type: "date", nullable: true),
                    ReceivedAt = table.Column<DateOnly>(type: "date", nullable: true),
                    PlacedAt = table.Column<DateOnly>(type: "date", nullable: true),
                    CancelReason = table.Column<string>(type: "text", nullable: true),
                    ExpenseEntryId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // WorkOrder needs ExpenseEntry, Laboratory and Patient to exist already.
                    table.PrimaryKey("PK_WorkOrder", x => x.Id);
                    // No action: an ExpenseEntry referenced by a work order cannot be deleted.
                    // This also blocks deleting its ExpenseCategory through the cascade.
                    table.ForeignKey(
                        name: "FK_WorkOrder_ExpenseEntry_ExpenseEntryId",
                        column: x => x.ExpenseEntryId,
                        principalTable: "ExpenseEntry",
                        principalColumn: "Id");
                    // Cascade: deleting a Laboratory deletes all of its work orders.
                    table.ForeignKey(
                        name: "FK_WorkOrder_Laboratory_LaboratoryId",
                        column: x => x.LaboratoryId,
                        principalTable: "Laboratory",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: a patient's work orders are deleted with the patient.
                    table.ForeignKey(
                        name: "FK_WorkOrder_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EntryDate is a date while ArrivalAt, CalledAt, StartedAt and DoneAt are timestamps
            // without time zone. Rank is an integer with no unique index, so two entries may share
            // a rank on the same day. AppointmentId is optional.
            migrationBuilder.CreateTable(
                name: "WaitingQueueEntry",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    EntryDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ArrivalAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    IsEmergency = table.Column<bool>(type: "boolean", nullable: false),
                    Rank = table.Column<int>(type: "integer", nullable: false),
                    CalledAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DoneAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    AppointmentId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Must exist before Consultation, which references it.
                    table.PrimaryKey("PK_WaitingQueueEntry", x => x.Id);
                    // No action: an Appointment linked to a queue entry cannot be deleted unless
                    // that entry goes too. Within a patient delete, both rows cascade in the same
                    // statement, and the end-of-statement check passes.
                    table.ForeignKey(
                        name: "FK_WaitingQueueEntry_Appointment_AppointmentId",
                        column: x => x.AppointmentId,
                        principalTable: "Appointment",
                        principalColumn: "Id");
                    // Cascade: a patient's queue entries are deleted with the patient.
                    table.ForeignKey(
                        name: "FK_WaitingQueueEntry_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PerformedActId is indexed below but has no foreign key, so its values are not
            // checked against PerformedAct. Quantity is double precision while UnitPrice and
            // LineTotal are exact 64-bit integers. The schema does not tie LineTotal to Quantity
            // times UnitPrice.
            migrationBuilder.CreateTable(
                name: "InvoiceLine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    InvoiceId = table.Column<int>(type: "integer", nullable: false),
                    PerformedActId = table.Column<int>(type: "integer", nullable: true),
                    Label = table.Column<string>(type: "text", nullable: false),
                    DentalActId = table.Column<int>(type: "integer", nullable: true),
                    ToothNumber = table.Column<int>(type: "integer", nullable: true),
                    Quantity = table.Column<double>(type: "double precision", nullable: false),
                    UnitPrice = table.Column<long>(type: "bigint", nullable: false),
                    LineTotal = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // InvoiceLine needs DentalAct and Invoice to exist already.
                    table.PrimaryKey("PK_InvoiceLine", x => x.Id);
                    // No action on an optional link: a DentalAct named by an invoice line cannot
                    // be deleted.
                    table.ForeignKey(
                        name: "FK_InvoiceLine_DentalAct_DentalActId",
                        column: x => x.DentalActId,
                        principalTable: "DentalAct",
                        principalColumn: "Id");
                    // Cascade: deleting an Invoice removes its lines.
                    table.ForeignKey(
                        name: "FK_InvoiceLine_Invoice_InvoiceId",
                        column: x => x.InvoiceId,
                        principalTable: "Invoice",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shape as PrescriptionTemplateLine: either MedicationId or FreeText may carry
            // the drug, with no constraint requiring one of them, and Dosage is required.
            migrationBuilder.CreateTable(
                name: "PrescriptionLine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PrescriptionId = table.Column<int>(type: "integer", nullable: false),
                    MedicationId = table.Column<int>(type: "integer", nullable: true),
                    FreeText = table.Column<string>(type: "text", nullable: true),
                    Dosage = table.Column<string>(type: "text", nullable: false),
                    DurationDays = table.Column<int>(type: "integer", nullable: true),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // PrescriptionLine needs Medication and Prescription to exist already.
                    table.PrimaryKey("PK_PrescriptionLine", x => x.Id);
                    // No action: a Medication cannot be deleted while prescription lines use it.
                    table.ForeignKey(
                        name: "FK_PrescriptionLine_Medication_MedicationId",
                        column: x => x.MedicationId,
                        principalTable: "Medication",
                        principalColumn: "Id");
                    // Cascade: deleting a Prescription removes its lines.
                    table.ForeignKey(
                        name: "FK_PrescriptionLine_Prescription_PrescriptionId",
                        column: x => x.PrescriptionId,
                        principalTable: "Prescription",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ReceivableId is optional. IsClosed is a plain flag, and the schema does not derive
            // it from the installments.
            migrationBuilder.CreateTable(
                name: "PaymentSchedule",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ReceivableId = table.Column<int>(type: "integer", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsClosed = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // Must exist before Installment, which references it.
                    table.PrimaryKey("PK_PaymentSchedule", x => x.Id);
                    // No action: a Receivable with a schedule cannot be deleted. This makes a
                    // patient delete fail whenever the patient's receivable has a payment
                    // schedule.
                    table.ForeignKey(
                        name: "FK_PaymentSchedule_Receivable_ReceivableId",
                        column: x => x.ReceivableId,
                        principalTable: "Receivable",
                        principalColumn: "Id");
                });

            // Number and Version are separate columns with no unique index over them, so duplicate
            // (Number, Version) pairs are accepted. TreatmentPlanId is optional. TotalAmount is an
            // exact 64-bit integer.
            migrationBuilder.CreateTable(
                name: "Quote",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Number = table.Column<string>(type: "text", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    IssuedDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    TreatmentPlanId = table.Column<int>(type: "integer", nullable: true),
                    TotalAmount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Quote needs Patient and TreatmentPlan to exist already.
                    table.PrimaryKey("PK_Quote", x => x.Id);
                    // Cascade: a patient's quotes are deleted with the patient, and through
                    // QuoteLine's cascade, their lines.
                    table.ForeignKey(
                        name: "FK_Quote_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action on an optional link: deleting a TreatmentPlan fails while a quote
                    // outside the cascade still references it. A patient delete removes both the
                    // plan and the quote in one statement.
                    table.ForeignKey(
                        name: "FK_Quote_TreatmentPlan_TreatmentPlanId",
                        column: x => x.TreatmentPlanId,
                        principalTable: "TreatmentPlan",
                        principalColumn: "Id");
                });

            // SequenceNumber is an integer with no unique index per plan, so two sessions may
            // share a number. AppointmentId is optional.
            migrationBuilder.CreateTable(
                name: "TreatmentSession",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TreatmentPlanId = table.Column<int>(type: "integer", nullable: false),
                    SequenceNumber = table.Column<int>(type: "integer", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: false),
                    IsDone = table.Column<bool>(type: "boolean", nullable: false),
                    AppointmentId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // TreatmentSession is created after Appointment and TreatmentPlan, and before
                    // PerformedAct and TreatmentPlanItem, which reference it.
                    table.PrimaryKey("PK_TreatmentSession", x => x.Id);
                    // No action: an Appointment linked to a session cannot be deleted unless the
                    // session is deleted in the same statement.
                    table.ForeignKey(
                        name: "FK_TreatmentSession_Appointment_AppointmentId",
                        column: x => x.AppointmentId,
                        principalTable: "Appointment",
                        principalColumn: "Id");
                    // Cascade: deleting a TreatmentPlan removes its sessions. PerformedAct and
                    // TreatmentPlanItem reference sessions with no action, so the plan delete
                    // fails if a performed act outside the cascade still points at one of them.
                    table.ForeignKey(
                        name: "FK_TreatmentSession_TreatmentPlan_TreatmentPlanId",
                        column: x => x.TreatmentPlanId,
                        principalTable: "TreatmentPlan",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Date is a date with no time. CausalToothNumber is an integer with no range check.
            // WaitingQueueEntryId is optional. PatientImage, PerformedAct and ToothRecord
            // reference consultations.
            migrationBuilder.CreateTable(
                name: "Consultation",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    PractitionerId = table.Column<int>(type: "integer", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    CausalToothNumber = table.Column<int>(type: "integer", nullable: true),
                    Observation = table.Column<string>(type: "text", nullable: true),
                    WaitingQueueEntryId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // Consultation needs Patient, Practitioner and WaitingQueueEntry to exist
                    // already.
                    table.PrimaryKey("PK_Consultation", x => x.Id);
                    // Cascade: deleting a Patient deletes the patient's consultations, and with
                    // them their performed acts.
                    table.ForeignKey(
                        name: "FK_Consultation_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a Practitioner deletes that practitioner's consultations,
                    // and through PerformedAct's cascade, their performed acts.
                    table.ForeignKey(
                        name: "FK_Consultation_Practitioner_PractitionerId",
                        column: x => x.PractitionerId,
                        principalTable: "Practitioner",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action: a queue entry linked to a consultation cannot be deleted unless
                    // both rows go in the same statement.
                    table.ForeignKey(
                        name: "FK_Consultation_WaitingQueueEntry_WaitingQueueEntryId",
                        column: x => x.WaitingQueueEntryId,
                        principalTable: "WaitingQueueEntry",
                        principalColumn: "Id");
                });

            // Amount is an exact 64-bit integer and DueDate is a date. The schema does not require
            // installment amounts to add up to the receivable's balance.
            migrationBuilder.CreateTable(
                name: "Installment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PaymentScheduleId = table.Column<int>(type: "integer", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Must exist before Payment, which references it.
                    table.PrimaryKey("PK_Installment", x => x.Id);
                    // Cascade: deleting a PaymentSchedule removes its installments, but that fails
                    // if a Payment outside the cascade still references one of them.
                    table.ForeignKey(
                        name: "FK_Installment_PaymentSchedule_PaymentScheduleId",
                        column: x => x.PaymentScheduleId,
                        principalTable: "PaymentSchedule",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same money layout as InvoiceLine: Quantity is double precision, while UnitPrice and
            // LineTotal are exact 64-bit integers with no computed link between them.
            migrationBuilder.CreateTable(
                name: "QuoteLine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    QuoteId = table.Column<int>(type: "integer", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: false),
                    DentalActId = table.Column<int>(type: "integer", nullable: true),
                    ToothNumber = table.Column<int>(type: "integer", nullable: true),
                    Quantity = table.Column<double>(type: "double precision", nullable: false),
                    UnitPrice = table.Column<long>(type: "bigint", nullable: false),
                    LineTotal = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // QuoteLine needs DentalAct and Quote to exist already.
                    table.PrimaryKey("PK_QuoteLine", x => x.Id);
                    // No action on an optional link: a DentalAct named by a quote line cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_QuoteLine_DentalAct_DentalActId",
                        column: x => x.DentalActId,
                        principalTable: "DentalAct",
                        principalColumn: "Id");
                    // Cascade: deleting a Quote removes its lines.
                    table.ForeignKey(
                        name: "FK_QuoteLine_Quote_QuoteId",
                        column: x => x.QuoteId,
                        principalTable: "Quote",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SizeBytes is a 32-bit integer, so the largest size it can hold is 2,147,483,647
            // bytes. IsDeleted is a plain flag, and a hard delete of the patient still removes the
            // row. ThumbnailPath and Sha256 are optional.
            migrationBuilder.CreateTable(
                name: "PatientImage",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    CapturedDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ToothNumber = table.Column<int>(type: "integer", nullable: true),
                    ConsultationId = table.Column<int>(type: "integer", nullable: true),
                    FilePath = table.Column<string>(type: "text", nullable: false),
                    ThumbnailPath = table.Column<string>(type: "text", nullable: true),
                    ContentType = table.Column<string>(type: "text", nullable: false),
                    SizeBytes = table.Column<int>(type: "integer", nullable: false),
                    Sha256 = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // PatientImage needs Consultation and Patient to exist already.
                    table.PrimaryKey("PK_PatientImage", x => x.Id);
                    // No action on an optional link: deleting a Consultation fails while an image
                    // outside the cascade still references it. In a patient delete, both rows are
                    // removed together.
                    table.ForeignKey(
                        name: "FK_PatientImage_Consultation_ConsultationId",
                        column: x => x.ConsultationId,
                        principalTable: "Consultation",
                        principalColumn: "Id");
                    // Cascade: a patient's images are deleted with the patient. Files named by
                    // FilePath lie outside the database and are not removed by this.
                    table.ForeignKey(
                        name: "FK_PatientImage_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Fee and DiscountAmount are exact 64-bit integers with no check that the discount
            // stays within the fee. ToothNumber and TreatmentSessionId are optional.
            migrationBuilder.CreateTable(
                name: "PerformedAct",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ConsultationId = table.Column<int>(type: "integer", nullable: false),
                    DentalActId = table.Column<int>(type: "integer", nullable: false),
                    ToothNumber = table.Column<int>(type: "integer", nullable: true),
                    Fee = table.Column<long>(type: "bigint", nullable: false),
                    DiscountAmount = table.Column<long>(type: "bigint", nullable: false),
                    TreatmentSessionId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // PerformedAct needs Consultation, DentalAct and TreatmentSession to exist
                    // already, and must exist before TreatmentPlanItem.
                    table.PrimaryKey("PK_PerformedAct", x => x.Id);
                    // Cascade: deleting a Consultation deletes its performed acts. This fails if a
                    // TreatmentPlanItem outside the cascade still references one of those acts.
                    table.ForeignKey(
                        name: "FK_PerformedAct_Consultation_ConsultationId",
                        column: x => x.ConsultationId,
                        principalTable: "Consultation",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a DentalAct deletes every act performed with it, across
                    // all patients.
                    table.ForeignKey(
                        name: "FK_PerformedAct_DentalAct_DentalActId",
                        column: x => x.DentalActId,
                        principalTable: "DentalAct",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action on an optional link: a TreatmentSession with performed acts cannot
                    // be deleted unless those acts go in the same statement.
                    table.ForeignKey(
                        name: "FK_PerformedAct_TreatmentSession_TreatmentSessionId",
                        column: x => x.TreatmentSessionId,
                        principalTable: "TreatmentSession",
                        principalColumn: "Id");
                });

            // FdiNumber is an integer with no range check. State is an unconstrained integer.
            // RecordedAt is timestamp without time zone while CreatedAtUtc is an absolute instant.
            // Nothing keeps one row per tooth, so a patient can have many records for the same
            // FdiNumber.
            migrationBuilder.CreateTable(
                name: "ToothRecord",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    FdiNumber = table.Column<int>(type: "integer", nullable: false),
                    State = table.Column<int>(type: "integer", nullable: false),
                    ConsultationId = table.Column<int>(type: "integer", nullable: true),
                    RecordedAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // ToothRecord needs Consultation and Patient to exist already.
                    table.PrimaryKey("PK_ToothRecord", x => x.Id);
                    // No action on an optional link: a Consultation referenced by tooth records
                    // outside the same delete cannot be removed.
                    table.ForeignKey(
                        name: "FK_ToothRecord_Consultation_ConsultationId",
                        column: x => x.ConsultationId,
                        principalTable: "Consultation",
                        principalColumn: "Id");
                    // Cascade: a patient's tooth records are deleted with the patient.
                    table.ForeignKey(
                        name: "FK_ToothRecord_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PatientId and ReceivableId are both required, and no constraint checks that they
            // point at the same patient. Amount is an exact 64-bit integer with no sign check.
            // ReversalOfPaymentId is a nullable integer with no foreign key. PaidAt is timestamp
            // without time zone.
            migrationBuilder.CreateTable(
                name: "Payment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PatientId = table.Column<int>(type: "integer", nullable: false),
                    ReceivableId = table.Column<int>(type: "integer", nullable: false),
                    InstallmentId = table.Column<int>(type: "integer", nullable: true),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    Method = table.Column<int>(type: "integer", nullable: false),
                    PaidAt = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ReversalOfPaymentId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // Payment needs Installment, Patient and Receivable to exist already, and must
                    // exist before RevenueEntry.
                    table.PrimaryKey("PK_Payment", x => x.Id);
                    // No action on an optional link: an Installment with payments cannot be
                    // deleted unless those payments go in the same statement.
                    table.ForeignKey(
                        name: "FK_Payment_Installment_InstallmentId",
                        column: x => x.InstallmentId,
                        principalTable: "Installment",
                        principalColumn: "Id");
                    // Cascade: a patient's payments are deleted with the patient. RevenueEntry
                    // references Payment with no action, so this fails while a revenue entry still
                    // points at one of the payments.
                    table.ForeignKey(
                        name: "FK_Payment_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting a Receivable deletes its payments too, a second path into
                    // the same table next to the Patient cascade.
                    table.ForeignKey(
                        name: "FK_Payment_Receivable_ReceivableId",
                        column: x => x.ReceivableId,
                        principalTable: "Receivable",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PlannedFee is an exact 64-bit integer. TreatmentSessionId and PerformedActId are
            // optional and are indexed below.
            migrationBuilder.CreateTable(
                name: "TreatmentPlanItem",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TreatmentPlanId = table.Column<int>(type: "integer", nullable: false),
                    DentalActId = table.Column<int>(type: "integer", nullable: false),
                    ToothNumber = table.Column<int>(type: "integer", nullable: true),
                    PlannedFee = table.Column<long>(type: "bigint", nullable: false),
                    TreatmentSessionId = table.Column<int>(type: "integer", nullable: true),
                    PerformedActId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // TreatmentPlanItem is created after DentalAct, PerformedAct, TreatmentPlan
                    // and TreatmentSession, which its four foreign keys reference.
                    table.PrimaryKey("PK_TreatmentPlanItem", x => x.Id);
                    // Cascade: deleting a DentalAct deletes every planned item that uses it.
                    table.ForeignKey(
                        name: "FK_TreatmentPlanItem_DentalAct_DentalActId",
                        column: x => x.DentalActId,
                        principalTable: "DentalAct",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action on an optional link: a PerformedAct tied to a plan item cannot be
                    // deleted unless the item goes in the same statement.
                    table.ForeignKey(
                        name: "FK_TreatmentPlanItem_PerformedAct_PerformedActId",
                        column: x => x.PerformedActId,
                        principalTable: "PerformedAct",
                        principalColumn: "Id");
                    // Cascade: deleting a TreatmentPlan removes its items.
                    table.ForeignKey(
                        name: "FK_TreatmentPlanItem_TreatmentPlan_TreatmentPlanId",
                        column: x => x.TreatmentPlanId,
                        principalTable: "TreatmentPlan",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No action on an optional link: a session holding planned items cannot be
                    // deleted unless they go in the same statement, as they do in a plan delete.
                    table.ForeignKey(
                        name: "FK_TreatmentPlanItem_TreatmentSession_TreatmentSessionId",
                        column: x => x.TreatmentSessionId,
                        principalTable: "TreatmentSession",
                        principalColumn: "Id");
                });

            // Amount is an exact 64-bit integer and VatRate is an optional double. CashClosureId
            // and ReversalOfRevenueEntryId are nullable integers with no foreign key, so neither
            // is checked against its target. IsLocked is a plain column, and nothing in the schema
            // blocks updates to a locked row.
            migrationBuilder.CreateTable(
                name: "RevenueEntry",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EntryDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    Method = table.Column<int>(type: "integer", nullable: false),
                    Label = table.Column<string>(type: "text", nullable: false),
                    PatientId = table.Column<int>(type: "integer", nullable: true),
                    PractitionerId = table.Column<int>(type: "integer", nullable: true),
                    PaymentId = table.Column<int>(type: "integer", nullable: true),
                    VatRate = table.Column<double>(type: "double precision", nullable: true),
                    ReversalOfRevenueEntryId = table.Column<int>(type: "integer", nullable: true),
                    IsLocked = table.Column<bool>(type: "boolean", nullable: false),
                    CashClosureId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // RevenueEntry is created last because it references Payment, the last of its
                    // targets to be built.
                    table.PrimaryKey("PK_RevenueEntry", x => x.Id);
                    // No action on an optional link: a Patient with revenue entries cannot be
                    // deleted, since revenue entries are not part of the patient cascade.
                    table.ForeignKey(
                        name: "FK_RevenueEntry_Patient_PatientId",
                        column: x => x.PatientId,
                        principalTable: "Patient",
                        principalColumn: "Id");
                    // No action on an optional link: a Payment recorded as revenue cannot be
                    // deleted, and this also blocks the cascades from Patient and Receivable.
                    table.ForeignKey(
                        name: "FK_RevenueEntry_Payment_PaymentId",
                        column: x => x.PaymentId,
                        principalTable: "Payment",
                        principalColumn: "Id");
                    // No action on an optional link: a Practitioner cannot be deleted while
                    // revenue entries name that practitioner.
                    table.ForeignKey(
                        name: "FK_RevenueEntry_Practitioner_PractitionerId",
                        column: x => x.PractitionerId,
                        principalTable: "Practitioner",
                        principalColumn: "Id");
                });

            // PostgreSQL does not index referencing columns by itself. This index speeds loading a
            // patient's appointments and the lookups done during the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_Appointment_PatientId",
                table: "Appointment",
                column: "PatientId");

            // Supports per-practitioner appointment queries and the cascade from Practitioner.
            migrationBuilder.CreateIndex(
                name: "IX_Appointment_PractitionerId",
                table: "Appointment",
                column: "PractitionerId");

            // A partial unique index: only rows with IsReversed false take part, so there is at
            // most one active closure per ClosureDate. A reversed closure may share its date with
            // a new one. The filter quotes "IsReversed" because PostgreSQL folds unquoted names to
            // lower case and the column was created with mixed case.
            migrationBuilder.CreateIndex(
                name: "IX_CashClosure_ClosureDate",
                table: "CashClosure",
                column: "ClosureDate",
                unique: true,
                filter: "\"IsReversed\" = false");

            // Speeds listing a patient's consultations and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_Consultation_PatientId",
                table: "Consultation",
                column: "PatientId");

            // Speeds per-practitioner consultation queries and the cascade from Practitioner.
            migrationBuilder.CreateIndex(
                name: "IX_Consultation_PractitionerId",
                table: "Consultation",
                column: "PractitionerId");

            // Lets the no-action check find consultations by queue entry when a WaitingQueueEntry
            // is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Consultation_WaitingQueueEntryId",
                table: "Consultation",
                column: "WaitingQueueEntryId");

            // Speeds listing a profile's declarations and the cascade from FiscalProfile.
            migrationBuilder.CreateIndex(
                name: "IX_Declaration_FiscalProfileId",
                table: "Declaration",
                column: "FiscalProfileId");

            // Speeds filtering expenses by category and the cascade from ExpenseCategory.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntry_ExpenseCategoryId",
                table: "ExpenseEntry",
                column: "ExpenseCategoryId");

            // Lets the self-referencing no-action check find reversals quickly when an expense
            // entry is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntry_ReversalOfExpenseEntryId",
                table: "ExpenseEntry",
                column: "ReversalOfExpenseEntryId");

            // Speeds supplier lookups and the no-action check when a Supplier is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ExpenseEntry_SupplierId",
                table: "ExpenseEntry",
                column: "SupplierId");

            // Indexes the optional rule link, and null values are stored in the index as well.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalEvent_DeadlineRuleId",
                table: "FiscalEvent",
                column: "DeadlineRuleId");

            // Speeds loading a declaration's lines and the cascade from Declaration.
            migrationBuilder.CreateIndex(
                name: "IX_G50Line_DeclarationId",
                table: "G50Line",
                column: "DeclarationId");

            // Speeds loading a schedule's installments and the cascade from PaymentSchedule.
            migrationBuilder.CreateIndex(
                name: "IX_Installment_PaymentScheduleId",
                table: "Installment",
                column: "PaymentScheduleId");

            // Speeds listing a patient's invoices and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_Invoice_PatientId",
                table: "Invoice",
                column: "PatientId");

            // Supports the no-action check when a DentalAct is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLine_DentalActId",
                table: "InvoiceLine",
                column: "DentalActId");

            // Speeds loading an invoice's lines and the cascade from Invoice.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLine_InvoiceId",
                table: "InvoiceLine",
                column: "InvoiceId");

            // Indexes PerformedActId for lookups. No foreign key is declared on this column, so
            // the index speeds queries but does not check values.
            migrationBuilder.CreateIndex(
                name: "IX_InvoiceLine_PerformedActId",
                table: "InvoiceLine",
                column: "PerformedActId");

            // Speeds loading a patient's history and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_MedicalHistory_PatientId",
                table: "MedicalHistory",
                column: "PatientId");

            // Supports the no-action check when a Practitioner is deleted and queries for a
            // practitioner's patients.
            migrationBuilder.CreateIndex(
                name: "IX_Patient_PractitionerId",
                table: "Patient",
                column: "PractitionerId");

            // Supports the no-action check when a Wilaya is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Patient_WilayaId",
                table: "Patient",
                column: "WilayaId");

            // Supports the no-action check on Consultation deletes and image lookups per
            // consultation.
            migrationBuilder.CreateIndex(
                name: "IX_PatientImage_ConsultationId",
                table: "PatientImage",
                column: "ConsultationId");

            // Speeds loading a patient's images and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_PatientImage_PatientId",
                table: "PatientImage",
                column: "PatientId");

            // Supports the no-action check when an Installment is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Payment_InstallmentId",
                table: "Payment",
                column: "InstallmentId");

            // Speeds payment queries by patient and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_Payment_PatientId",
                table: "Payment",
                column: "PatientId");

            // A plain, non-unique index, so a receivable can have many payments. It speeds the
            // cascade from Receivable.
            migrationBuilder.CreateIndex(
                name: "IX_Payment_ReceivableId",
                table: "Payment",
                column: "ReceivableId");

            // Non-unique, so it does not stop duplicate payslips for a month; it speeds employee
            // lookups and the cascade from Employee.
            migrationBuilder.CreateIndex(
                name: "IX_Payslip_EmployeeId",
                table: "Payslip",
                column: "EmployeeId");

            // Speeds loading a consultation's acts and the cascade from Consultation.
            migrationBuilder.CreateIndex(
                name: "IX_PerformedAct_ConsultationId",
                table: "PerformedAct",
                column: "ConsultationId");

            // Speeds the cascade from DentalAct, which can touch acts across all patients.
            migrationBuilder.CreateIndex(
                name: "IX_PerformedAct_DentalActId",
                table: "PerformedAct",
                column: "DentalActId");

            // Supports the no-action check when a TreatmentSession is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PerformedAct_TreatmentSessionId",
                table: "PerformedAct",
                column: "TreatmentSessionId");

            // Composite unique key: one permission row per role and module. Inserting a second row
            // for the same (Role, ModuleCode) fails, so changing access means updating the
            // existing row.
            migrationBuilder.CreateIndex(
                name: "IX_Permission_Role_ModuleCode",
                table: "Permission",
                columns: new[] { "Role", "ModuleCode" },
                unique: true);

            // Speeds listing a patient's prescriptions and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_Prescription_PatientId",
                table: "Prescription",
                column: "PatientId");

            // Speeds per-practitioner prescription queries and the cascade from Practitioner.
            migrationBuilder.CreateIndex(
                name: "IX_Prescription_PractitionerId",
                table: "Prescription",
                column: "PractitionerId");

            // Supports the no-action check when a Medication is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PrescriptionLine_MedicationId",
                table: "PrescriptionLine",
                column: "MedicationId");

            // Speeds loading a prescription's lines and the cascade from Prescription.
            migrationBuilder.CreateIndex(
                name: "IX_PrescriptionLine_PrescriptionId",
                table: "PrescriptionLine",
                column: "PrescriptionId");

            // Supports the no-action check when a Medication is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PrescriptionTemplateLine_MedicationId",
                table: "PrescriptionTemplateLine",
                column: "MedicationId");

            // Speeds loading a template's lines and the cascade from PrescriptionTemplate.
            migrationBuilder.CreateIndex(
                name: "IX_PrescriptionTemplateLine_PrescriptionTemplateId",
                table: "PrescriptionTemplateLine",
                column: "PrescriptionTemplateId");

            // Composite and non-unique, for finding documents by type and number. Rows with a null
            // Number are indexed too, and duplicates are accepted.
            migrationBuilder.CreateIndex(
                name: "IX_PrintableDocument_Type_Number",
                table: "PrintableDocument",
                columns: new[] { "Type", "Number" });

            // Speeds listing a patient's quotes and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_Quote_PatientId",
                table: "Quote",
                column: "PatientId");

            // Supports the no-action check when a TreatmentPlan is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Quote_TreatmentPlanId",
                table: "Quote",
                column: "TreatmentPlanId");

            // Supports the no-action check when a DentalAct is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_QuoteLine_DentalActId",
                table: "QuoteLine",
                column: "DentalActId");

            // Speeds loading a quote's lines and the cascade from Quote.
            migrationBuilder.CreateIndex(
                name: "IX_QuoteLine_QuoteId",
                table: "QuoteLine",
                column: "QuoteId");

            // Unique on PatientId, so a second receivable for the same patient fails on insert.
            // Code that needs a patient's receivable can expect at most one row.
            migrationBuilder.CreateIndex(
                name: "IX_Receivable_PatientId",
                table: "Receivable",
                column: "PatientId",
                unique: true);

            // Speeds the cascade from ExpenseCategory into recurring templates.
            migrationBuilder.CreateIndex(
                name: "IX_RecurringExpenseTemplate_ExpenseCategoryId",
                table: "RecurringExpenseTemplate",
                column: "ExpenseCategoryId");

            // Supports the no-action check when a Supplier is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_RecurringExpenseTemplate_SupplierId",
                table: "RecurringExpenseTemplate",
                column: "SupplierId");

            // Supports the no-action check that blocks deleting a patient who has revenue entries.
            migrationBuilder.CreateIndex(
                name: "IX_RevenueEntry_PatientId",
                table: "RevenueEntry",
                column: "PatientId");

            // Supports the no-action check when a Payment is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_RevenueEntry_PaymentId",
                table: "RevenueEntry",
                column: "PaymentId");

            // Supports the no-action check when a Practitioner is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_RevenueEntry_PractitionerId",
                table: "RevenueEntry",
                column: "PractitionerId");

            // Unique per (Code, Year): for example, rows with the same Code under two different
            // Year values coexist, while a repeat of one pair fails on insert. A row must exist
            // before NextNumber can be read for that pair.
            migrationBuilder.CreateIndex(
                name: "IX_Sequence_Code_Year",
                table: "Sequence",
                columns: new[] { "Code", "Year" },
                unique: true);

            // Unique on Key, and PostgreSQL text comparison is case-sensitive, so keys differing
            // only in letter case count as distinct.
            migrationBuilder.CreateIndex(
                name: "IX_Setting_Key",
                table: "Setting",
                column: "Key",
                unique: true);

            // Supports the no-action check that blocks deleting a patient who has SMS messages.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessage_PatientId",
                table: "SmsMessage",
                column: "PatientId");

            // Supports the no-action check when an SmsTemplate is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_SmsMessage_SmsTemplateId",
                table: "SmsMessage",
                column: "SmsTemplateId");

            // Makes template codes unique, so a lookup by Code returns at most one template.
            migrationBuilder.CreateIndex(
                name: "IX_SmsTemplate_Code",
                table: "SmsTemplate",
                column: "Code",
                unique: true);

            // Speeds reading an item's movement history and the cascade from StockItem.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovement_StockItemId",
                table: "StockMovement",
                column: "StockItemId");

            // Speeds the cascade from StockItem into stock-take lines.
            migrationBuilder.CreateIndex(
                name: "IX_StockTakeLine_StockItemId",
                table: "StockTakeLine",
                column: "StockItemId");

            // Speeds loading a stock take's lines and the cascade from StockTake.
            migrationBuilder.CreateIndex(
                name: "IX_StockTakeLine_StockTakeId",
                table: "StockTakeLine",
                column: "StockTakeId");

            // Supports the no-action check when a Consultation is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ToothRecord_ConsultationId",
                table: "ToothRecord",
                column: "ConsultationId");

            // Speeds loading a patient's tooth records and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_ToothRecord_PatientId",
                table: "ToothRecord",
                column: "PatientId");

            // Supports the no-action check when a User is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentPlan_ConsentByUserId",
                table: "TreatmentPlan",
                column: "ConsentByUserId");

            // Speeds listing a patient's plans and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentPlan_PatientId",
                table: "TreatmentPlan",
                column: "PatientId");

            // Speeds the cascade from DentalAct into planned items.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentPlanItem_DentalActId",
                table: "TreatmentPlanItem",
                column: "DentalActId");

            // Supports the no-action check when a PerformedAct is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentPlanItem_PerformedActId",
                table: "TreatmentPlanItem",
                column: "PerformedActId");

            // Speeds loading a plan's items and the cascade from TreatmentPlan.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentPlanItem_TreatmentPlanId",
                table: "TreatmentPlanItem",
                column: "TreatmentPlanId");

            // Supports the no-action check when a TreatmentSession is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentPlanItem_TreatmentSessionId",
                table: "TreatmentPlanItem",
                column: "TreatmentSessionId");

            // Supports the no-action check when an Appointment is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentSession_AppointmentId",
                table: "TreatmentSession",
                column: "AppointmentId");

            // Non-unique, so it does not keep SequenceNumber distinct within a plan; it speeds the
            // cascade from TreatmentPlan.
            migrationBuilder.CreateIndex(
                name: "IX_TreatmentSession_TreatmentPlanId",
                table: "TreatmentSession",
                column: "TreatmentPlanId");

            // Supports the no-action check when a Practitioner is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_User_PractitionerId",
                table: "User",
                column: "PractitionerId");

            // Unique Username makes login lookups return at most one row. Two accounts can still
            // differ only in letter case.
            migrationBuilder.CreateIndex(
                name: "IX_User_Username",
                table: "User",
                column: "Username",
                unique: true);

            // Supports the no-action check when an Appointment is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_WaitingQueueEntry_AppointmentId",
                table: "WaitingQueueEntry",
                column: "AppointmentId");

            // Speeds loading a patient's queue entries and the cascade from Patient.
            migrationBuilder.CreateIndex(
                name: "IX_WaitingQueueEntry_PatientId",
                table: "WaitingQueueEntry",
                column: "PatientId");

            // Supports the no-action check that blocks deleting an expense entry tied to a work
            // order.
            migrationBuilder.CreateIndex(
                name: "IX_WorkOrder_ExpenseEntryId",
                table: "WorkOrder",
                column: "ExpenseEntryId");

            // Speeds listing a laboratory's work orders and the cascade from Laboratory.
            migrationBuilder.CreateIndex(
                name: "IX_WorkOrder_LaboratoryId",
                table: "WorkOrder",
                column: "LaboratoryId");

            // Speeds listing a patient's work orders and the cascade from Patient. It is the last
            // index Up creates.
            migrationBuilder.CreateIndex(
                name: "IX_WorkOrder_PatientId",
                table: "WorkOrder",
                column: "PatientId");
        }
    }
}
