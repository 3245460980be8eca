/*
 * Maps every entity to a PostgreSQL table for EF Core, and the rules that `OnModelCreating` sets
 * are what queries and migrations rely on. It first registers the `unaccent` extension and its SQL
 * function mapping. It then adds the archived-patient filter, the unique and partial indexes, and
 * the foreign keys that have no navigation. A final loop over every entity type in the model names
 * each table after its class, stores local `DateTime` values without a time zone, and stores
 * decimals as whole centimes. That loop runs last, so it also covers the entities configured above
 * it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Clinical;

namespace SelvoMex.Data;

/// <summary>
/// Contexte EF Core de la base du cabinet (PostgreSQL) : une table par entité, nommée
/// comme la classe, telles que les migrations la créent.
/// </summary>
public partial class SelvoMexDbContext(DbContextOptions<SelvoMexDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each property calls `Set&lt;T&gt;()` when read, so every entity listed here is part of the
    /// model that the final loop in `OnModelCreating` walks.
    /// </summary>
    public DbSet<Patient> Patients => Set<Patient>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Sequence> Sequences => Set<Sequence>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<ExpenseEntry> ExpenseEntries => Set<ExpenseEntry>();
    public DbSet<RevenueEntry> RevenueEntries => Set<RevenueEntry>();
    public DbSet<StockItem> StockItems => Set<StockItem>();
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<Consultation> Consultations => Set<Consultation>();
    public DbSet<PrintableDocument> PrintableDocuments => Set<PrintableDocument>();
    public DbSet<Reminder> Reminders => Set<Reminder>();
    public DbSet<Practitioner> Practitioners => Set<Practitioner>();
    public DbSet<Attachment> Attachments => Set<Attachment>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<SmsTemplate> SmsTemplates => Set<SmsTemplate>();
    public DbSet<StockTake> StockTakes => Set<StockTake>();
    public DbSet<ToothRecord> ToothRecords => Set<ToothRecord>();
    public DbSet<StockTakeLine> StockTakeLines => Set<StockTakeLine>();
    public DbSet<DentalAct> DentalActs => Set<DentalAct>();
    public DbSet<WorkOrder> WorkOrders => Set<WorkOrder>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Prescription> Prescriptions => Set<Prescription>();
    public DbSet<SmsMessage> SmsMessages => Set<SmsMessage>();
    public DbSet<MedicalHistory> MedicalHistories => Set<MedicalHistory>();
    public DbSet<Receivable> Receivables => Set<Receivable>();
    public DbSet<PerformedAct> PerformedActs => Set<PerformedAct>();
    public DbSet<FiscalEvent> FiscalEvents => Set<FiscalEvent>();
    public DbSet<Backup> Backups => Set<Backup>();
    public DbSet<Wilaya> Wilayas => Set<Wilaya>();
    public DbSet<TaxParameter> TaxParameters => Set<TaxParameter>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Medication> Medications => Set<Medication>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<FiscalPeriodLock> FiscalPeriodLocks => Set<FiscalPeriodLock>();
    public DbSet<CashClosure> CashClosures => Set<CashClosure>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<PrescriptionTemplate> PrescriptionTemplates => Set<PrescriptionTemplate>();
    public DbSet<DoseCalculatorRule> DoseCalculatorRules => Set<DoseCalculatorRule>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<WaitingQueueEntry> WaitingQueueEntries => Set<WaitingQueueEntry>();
    public DbSet<Quote> Quotes => Set<Quote>();
    public DbSet<RecurringExpenseTemplate> RecurringExpenseTemplates => Set<RecurringExpenseTemplate>();
    public DbSet<FiscalProfile> FiscalProfiles => Set<FiscalProfile>();
    public DbSet<MedicationAlertRule> MedicationAlertRules => Set<MedicationAlertRule>();
    public DbSet<PrescriptionTemplateLine> PrescriptionTemplateLines => Set<PrescriptionTemplateLine>();
    public DbSet<Payslip> Payslips => Set<Payslip>();
    public DbSet<PaymentSchedule> PaymentSchedules => Set<PaymentSchedule>();
    public DbSet<IrgBracket> IrgBrackets => Set<IrgBracket>();
    public DbSet<DeadlineRule> DeadlineRules => Set<DeadlineRule>();
    public DbSet<FixedAsset> FixedAssets => Set<FixedAsset>();
    public DbSet<TreatmentPlan> TreatmentPlans => Set<TreatmentPlan>();
    public DbSet<Declaration> Declarations => Set<Declaration>();
    public DbSet<CasnosAssessment> CasnosAssessments => Set<CasnosAssessment>();
    public DbSet<Installment> Installments => Set<Installment>();
    public DbSet<Laboratory> Laboratories => Set<Laboratory>();
    public DbSet<TreatmentSession> TreatmentSessions => Set<TreatmentSession>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<ExportBatch> ExportBatches => Set<ExportBatch>();
    public DbSet<G50Line> G50Lines => Set<G50Line>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<IrgSalaryScale> IrgSalaryScales => Set<IrgSalaryScale>();
    public DbSet<PatientImage> PatientImages => Set<PatientImage>();
    public DbSet<PrescriptionLine> PrescriptionLines => Set<PrescriptionLine>();
    public DbSet<QuoteLine> QuoteLines => Set<QuoteLine>();
    public DbSet<TreatmentPlanItem> TreatmentPlanItems => Set<TreatmentPlanItem>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Declaring the extension makes migrations create `unaccent` in the database; without it
        // the mapped function below fails at query time.
        modelBuilder.HasPostgresExtension("unaccent");
        // Binds the C# stub to SQL `unaccent(...)`, so LINQ calls to it are translated and its
        // throwing body is never run; `IsBuiltIn` keeps the name unqualified by a schema.
        modelBuilder.HasDbFunction(typeof(SelvoMexDbFunctions).GetMethod(nameof(SelvoMexDbFunctions.Unaccent))!)
            .HasName("unaccent")
            .IsBuiltIn();

        // Les patients archivés sortent des requêtes ; IgnoreQueryFilters() les retrouve.
        modelBuilder.Entity<Patient>().HasQueryFilter(p => !p.IsDeleted);
        // One-to-one link whose foreign key sits on `Receivable.PatientId`; `Patient` itself holds
        // no key column for it.
        modelBuilder.Entity<Patient>()
            .HasOne(p => p.Receivable).WithOne().HasForeignKey<Receivable>(r => r.PatientId);

        // Only one `Sequence` row may exist for each code and year pair.
        modelBuilder.Entity<Sequence>().HasIndex(s => new { s.Code, s.Year }).IsUnique();
        // Only one permission row may exist for each role and module pair.
        modelBuilder.Entity<Permission>().HasIndex(p => new { p.Role, p.ModuleCode }).IsUnique();
        modelBuilder.Entity<Setting>().HasIndex(s => s.Key).IsUnique();
        modelBuilder.Entity<SmsTemplate>().HasIndex(t => t.Code).IsUnique();
        modelBuilder.Entity<User>().HasIndex(u => u.Username).IsUnique();
        // This is a partial unique index: at most one non-reversed closure per date, while
        // reversed closures for that date may repeat.
        modelBuilder.Entity<CashClosure>().HasIndex(c => c.ClosureDate)
            .HasDatabaseName("IX_CashClosure_ClosureDate").IsUnique().HasFilter("\"IsReversed\" = false");

        // Index posés par les migrations d'intégrité (DocumentIndexes, PaymentIntegrity, ...).
        modelBuilder.Entity<PrintableDocument>().HasIndex(d => new { d.Type, d.Number })
            .HasDatabaseName("IX_PrintableDocument_Type_Number").IsUnique().HasFilter("\"Number\" IS NOT NULL");
        // A plain lookup index, not unique, so several documents of one type may point to the same
        // source entity.
        modelBuilder.Entity<PrintableDocument>().HasIndex(d => new { d.Type, d.SourceEntityId })
            .HasDatabaseName("IX_PrintableDocument_Type_SourceEntityId");
        // Each receivable may have at most one schedule with `IsClosed` false, while closed
        // schedules are unlimited.
        modelBuilder.Entity<PaymentSchedule>().HasIndex(s => s.ReceivableId)
            .HasDatabaseName("IX_PaymentSchedule_ReceivableId_Active").IsUnique().HasFilter("\"IsClosed\" = false");
        // A performed act may appear on at most one invoice line; lines with a null
        // `PerformedActId` are left out of the index, so any number of them may exist.
        modelBuilder.Entity<InvoiceLine>().HasIndex(l => l.PerformedActId)
            .HasDatabaseName("IX_InvoiceLine_PerformedActId_Unique").IsUnique().HasFilter("\"PerformedActId\" IS NOT NULL");
        // The index covers only entries whose `IsLocked` is false, so locked entries add no index
        // entries.
        modelBuilder.Entity<RevenueEntry>().HasIndex(r => r.EntryDate)
            .HasDatabaseName("IX_RevenueEntry_Open").HasFilter("\"IsLocked\" = false");
        modelBuilder.Entity<ExpenseEntry>().HasIndex(e => e.EntryDate)
            .HasDatabaseName("IX_ExpenseEntry_Open").HasFilter("\"IsLocked\" = false");
        // A unique index on `Status`, limited to rows where `Status` is 1, so at most one stock
        // take can have that status at a time.
        modelBuilder.Entity<StockTake>().HasIndex(t => t.Status)
            .HasDatabaseName("IX_StockTake_SingleDraft").IsUnique().HasFilter("\"Status\" = 1");
        // Only active items that have an expiry date are indexed.
        modelBuilder.Entity<StockItem>().HasIndex(i => i.ExpiryDate)
            .HasDatabaseName("IX_StockItem_Expiring").HasFilter("\"ExpiryDate\" IS NOT NULL AND \"IsActive\"");

        // Clés étrangères sans navigation que les déclencheurs et requêtes SQL supposent.
        modelBuilder.Entity<G50Line>().HasOne<Declaration>().WithMany()
            .HasForeignKey(l => l.DeclarationId).OnDelete(DeleteBehavior.Cascade);
        // No delete behaviour is given here, so EF Core's default for this relationship applies.
        modelBuilder.Entity<Declaration>().HasOne<FiscalProfile>().WithMany().HasForeignKey(d => d.FiscalProfileId);
        // Deleting a stock take deletes its lines in the database.
        modelBuilder.Entity<StockTakeLine>().HasOne<StockTake>().WithMany()
            .HasForeignKey(l => l.StockTakeId).OnDelete(DeleteBehavior.Cascade);

        // Montants en dinars côté C#, en centimes entiers (bigint) en base : les sommes SQL se lisent en centimes.
        var centimes = new ValueConverter<decimal, long>(
            v => (long)Math.Round(v * MoneyFormat.CentimesPerDinar, MidpointRounding.AwayFromZero), v => v / 100m);
        // The reading side of `centimes` divides by 100, so a round trip holds only while
        // `CentimesPerDinar` equals 100. With that factor, 12.345 dinars becomes 1234.5, rounds
        // away from zero to 1235, and reads back as 12.35.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Uses the class name, for example `Patient`, rather than the `DbSet` property name
            // `Patients`.
            entityType.SetTableName(entityType.ClrType.Name);

            // Les heures du cabinet (rendez-vous, arrivées, paiements...) sont locales ; seules les *Utc portent un fuseau.
            foreach (var property in entityType.GetProperties()
                         .Where(p => (Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType) == typeof(DateTime) && !p.Name.EndsWith("Utc", StringComparison.Ordinal)))
            {
                // The `Utc` suffix check is ordinal and case-sensitive: `CreatedUtc` keeps the
                // provider's default mapping, but `CreatedUTC` is mapped here.
                property.SetColumnType("timestamp without time zone");
            }

            foreach (var property in entityType.GetProperties()
                         .Where(p => (Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType) == typeof(decimal)))
            {
                // Decimals on `TaxParameter` get no converter, so they are not rounded to
                // centimes.
                if (entityType.ClrType != typeof(TaxParameter))
                {
                    // Also applies to nullable decimal properties; EF Core passes nulls through
                    // without calling the converter.
                    property.SetValueConverter(centimes);
                }
            }
        }
    }
}
