/*
 * Shared helpers for the expense service: the fixed-asset threshold lookup, the supplier-name
 * conflict check, month locking, result factories, DTO mapping, JSON audit snapshots, audit-row
 * staging and logging. Reads and writes all go through the one injected DbContext. Snapshot
 * methods produce before/after JSON for AddAudit, which only stages an AuditLog on that context,
 * so audit rows reach the database only when the caller saves the same context. Amounts in
 * snapshots and logs are passed through ExpenseLedger conversions so they are recorded as centimes
 * rather than raw decimals.
 */
using System.Globalization;
using System.Text.Json;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Expenses;

/// <summary>
/// CRUD des dépenses + catégories + fournisseurs (FR-M08-001/002/005) : chemin unique au sein d'une
/// unité de travail. Toute saisie réécrit une <strong>ligne comptable unique</strong>. Périodes mensuelles
/// verrouillées refusées à l'écriture ; audit before/after ; cache de lecture invalidé (INV-9). La
/// création depuis un rappel de récurrence est confiée à F-M08-007.
/// </summary>
public sealed partial class ExpenseService : IExpenseService
{
    private sealed partial record ValidatedExpense(ExpenseCategory Category, long VatDeductibleCts);

    /// <summary>
    /// Web defaults give camelCase property names, so every audit snapshot in this class shares one
    /// JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions AuditJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Type propriétaire des pièces jointes d'une dépense (cf. <see cref="ExpenseAttachmentService"/>).</summary>
    private const string ExpenseOwnerType = "ExpenseEntry";

    /// <summary>Catégorie système des dotations aux amortissements.</summary>
    private const string DepreciationCategoryLabel = "Amortissements";

    /// <summary>Catégorie système des bons de laboratoire (RG-M08-016).</summary>
    private const string LabCategoryLabel = "Laboratoire (prothèses)";

    /// <summary>Catégorie d'attente « À reclasser » comptée par le journal.</summary>
    private const string ReclassifyCategoryLabel = "À reclasser";

    /// <summary><see cref="Reminder.LinkedEntityType"/> des rappels de récurrence.</summary>
    private const string RecurrenceLinkType = "RecurringExpenseTemplate";

    /// <summary>Code M02 du seuil d'immobilisation, en dinars.</summary>
    private const string FixedAssetThresholdCode = "IMMO_SEUIL";

    /// <summary>
    /// Single unit of work: queries, staged audit rows and entity changes all live on this context
    /// until one save.
    /// </summary>
    private readonly SelvoMexDbContext _db;
    /// <summary>
    /// All timestamps (audit OccurredAtUtc, fixed-asset CreatedAtUtc) come from this clock rather
    /// than the system time.
    /// </summary>
    private readonly IClock _clock;
    private readonly ILogger<ExpenseService> _logger;

    public ExpenseService(SelvoMexDbContext db, IClock clock, ILogger<ExpenseService> logger)
    {
        _db = db;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Catégories que l'on ne peut pas désactiver : la ligne du laboratoire (RG-M08-016),
    /// la catégorie des dotations aux amortissements et la file « À reclasser » du rapport P&amp;L.</summary>
    private static readonly string[] UndeactivatableCategories =
        ["Laboratoire (prothèses)", DepreciationCategoryLabel, "À reclasser"];

    /// <summary>
    /// Seuil d'immobilisation (RG-M08-015) lu depuis M02 : le paramètre dont la période couvre la
    /// date d'effet (<c>StartDate ≤ d ≤ EndDate</c>, <c>EndDate</c> nulle = ouverte) ; le plus récent
    /// l’emporte. <c>IMMO_SEUIL</c> en dinars → centimes. <see langword="null"/> si aucun paramètre
    /// valable (pas de blocage, juste aucune suggestion).
    /// </summary>
    private async Task<long?> ResolveFixedAssetThresholdAsync(DateOnly date, CancellationToken cancellationToken)
    {
        // Casting to decimal? makes FirstOrDefaultAsync return null when nothing matches, not 0.
        // Example: rows starting 2023-01-01 and 2024-01-01, both with null EndDate, and date
        // 2024-06-01: both match, and the descending sort picks the 2024 row.
        var threshold = await _db.TaxParameters
            .Where(p => p.Code == FixedAssetThresholdCode && p.StartDate <= date
                     && (p.EndDate == null || p.EndDate >= date))
            .OrderByDescending(p => p.StartDate)
            .Select(p => (decimal?)p.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing parameter stays null; otherwise the dinar value is converted with
        // ExpenseLedger.ToCts.
        return threshold.HasValue ? ExpenseLedger.ToCts(threshold.Value) : null;
    }

    /// <summary>
    /// Returns the stored name of the first other supplier whose name matches case-insensitively,
    /// or null; excludedId lets an update skip its own row, and null checks all suppliers.
    /// </summary>
    private Task<string?> FindConflictingSupplierNameAsync(string name, int? excludedId,
        CancellationToken cancellationToken)
    {
        // Escaping makes ILike an exact case-insensitive comparison: "A_B" becomes "A\_B", which
        // matches "a_b" but not "AxB". The backslash is passed as the escape character below.
        var pattern = EscapeLikePattern(name);
        return _db.Suppliers
            .Where(s => (excludedId == null || s.Id != excludedId)
                     && EF.Functions.ILike(s.Name, pattern, "\\"))
            .Select(s => s.Name)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Nombre de dépenses d'un fournisseur (RG-M08-019) — affiché avant tout retrait.
    /// </summary>
    private Task<int> SupplierExpenseCountAsync(int supplierId, CancellationToken cancellationToken) =>
        _db.ExpenseEntries.CountAsync(e => e.SupplierId == supplierId, cancellationToken);

    /// <summary>
    /// Locks the month of each date, once per distinct month.
    /// </summary>
    private async Task LockMonthsAsync(DateOnly first, DateOnly second, CancellationToken cancellationToken)
    {
        // Distinct stops a month from being locked twice when both dates fall in it (Jan 15 and
        // Jan 30 → Jan 1 only). Sorting means the same pair always takes its locks in the same
        // order: Mar 3 and Feb 10 → Feb 1 then Mar 1.
        var monthFirsts = new[] { FirstOfMonth(first), FirstOfMonth(second) }
            .Distinct().OrderBy(m => m).ToList();
        foreach (var month in monthFirsts)
        {
            await ExpenseLedger.LockMonthAsync(_db, month, cancellationToken);
        }
    }

    // ----- résultats -------------------------------------------------------

    private static ExpenseOperationResult<T> Invalid<T>(string errorCode, string? argument = null) =>
        new(ExpenseOperationStatus.ValidationError, default, errorCode, argument);

    /// <summary>
    /// The factories leave the value at default(T) and carry only the status, the optional error
    /// code and the argument.
    /// </summary>
    private static ExpenseOperationResult<T> Conflict<T>(string? errorCode = null, string? argument = null) =>
        new(ExpenseOperationStatus.Conflict, default, errorCode, argument);

    private static ExpenseOperationResult<T> Forbidden<T>(string? errorCode = null) =>
        new(ExpenseOperationStatus.Forbidden, default, errorCode);

    private static ExpenseOperationResult<T> NotFound<T>() =>
        new(ExpenseOperationStatus.NotFound, default);

    /// <summary>
    /// Re-types a failed validation as a save result, keeping its status, error code and argument
    /// and dropping the value.
    /// </summary>
    private static ExpenseOperationResult<SaveExpenseResultDto> Rejected(
        ExpenseOperationResult<ValidatedExpense> failure) =>
        new(failure.Status, null, failure.ErrorCode, failure.ErrorArgument);

    // ----- mapping ---------------------------------------------------------

    private static bool IsDepreciation(ExpenseCategory category) =>
        string.Equals(category.LabelFr, DepreciationCategoryLabel, StringComparison.Ordinal);

    /// <summary>
    /// Ordinal comparison: a label that differs only in case or spacing is not protected.
    /// </summary>
    private static bool CanDeactivate(string labelFr) =>
        !UndeactivatableCategories.Contains(labelFr, StringComparer.Ordinal);

    /// <summary>
    /// CanDeactivate is derived from the French label, not from IsSystem.
    /// </summary>
    private static ExpenseCategoryDto ToDto(ExpenseCategory category) => new(
        category.Id, category.LabelFr, category.LabelAr, category.IsDeductibleByDefault,
        category.DisplayOrder, category.IsSystem, category.IsActive, CanDeactivate(category.LabelFr));

    private static SupplierDto ToDto(Supplier supplier, int expenseCount) => new(
        supplier.Id, supplier.Name, supplier.Phone, supplier.Address, supplier.Notes,
        supplier.IsActive, expenseCount);

    /// <summary>
    /// Month key used for locking; for example 2024-03-17 → 2024-03-01.
    /// </summary>
    private static DateOnly FirstOfMonth(DateOnly date) => new(date.Year, date.Month, 1);

    /// <summary>Collapse un texte vide ou blanc en <see langword="null"/>.</summary>
    private static string? Normalize(string? value)
    {
        // " abc " → "abc"; "   ", "" and null all → null.
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator whatever the server culture is.
    /// </summary>
    private static string FormatDinars(long centimes) =>
        ExpenseLedger.FromCts(centimes).ToString(CultureInfo.InvariantCulture);

    private static string EscapeLikePattern(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
             .Replace("%", "\\%", StringComparison.Ordinal)
             .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Serializes any shape with the shared options; callers pass anonymous objects so that only
    /// the chosen fields are audited.
    /// </summary>
    private static string Snapshot<TState>(TState state) => JsonSerializer.Serialize(state, AuditJsonOptions);

    /// <summary>
    /// Only foreign-key ids are captured, not navigation objects. Amounts go through ToCts so
    /// before and after values compare as centimes.
    /// </summary>
    private static string SnapshotEntry(ExpenseEntry entry) => Snapshot(new
    {
        entry.EntryDate,
        AmountTtc = ExpenseLedger.ToCts(entry.AmountTtc),
        VatDeductible = ExpenseLedger.ToCts(entry.VatDeductible),
        entry.ExpenseCategoryId,
        entry.SupplierId,
        entry.Label,
        entry.PieceRef,
        entry.IsDeductible
    });

    private static string SnapshotCategory(ExpenseCategory category) => Snapshot(new
    {
        category.LabelFr,
        category.LabelAr,
        category.IsDeductibleByDefault,
        category.DisplayOrder,
        category.IsActive
    });

    private static string SnapshotSupplier(Supplier supplier) => Snapshot(new
    {
        supplier.Name,
        supplier.Phone,
        supplier.Address,
        supplier.Notes,
        supplier.IsActive
    });

    /// <summary>
    /// LastGeneratedPeriod is included, so each generation step shows up as a before/after
    /// difference.
    /// </summary>
    private static string SnapshotRecurrence(RecurringExpenseTemplate template) => Snapshot(new
    {
        template.Label,
        AmountTtc = ExpenseLedger.ToCts(template.AmountTtc),
        template.ExpenseCategoryId,
        template.SupplierId,
        template.DayOfMonth,
        template.LastGeneratedPeriod,
        template.IsActive
    });

    /// <summary>
    /// Stages the row without saving. The entity id is stored as an invariant-culture string, and
    /// the user and workstation come from the caller's context.
    /// </summary>
    private void AddAudit(string entityType, int entityId, string action, ExpenseActionContext context,
        string? beforeJson = null, string? afterJson = null)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            EntityType = entityType,
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            BeforeJson = beforeJson,
            AfterJson = afterJson,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = _clock.UtcNow
        });
    }


    // ----- imputation amortissements (RG-38) / immobilisation (RG-M08-015) -----

    /// <summary>
    /// Crée l'immobilisation encadrée par la dépense (montant, date = ceux de la dépense).
    /// </summary>
    private FixedAsset BuildFixedAsset(ExpenseEntry entry, int durationYears, ExpenseActionContext context) =>
        new()
        {
            Label = !string.IsNullOrWhiteSpace(entry.Label) ? entry.Label : (entry.PieceRef ?? entry.ExpenseCategory.LabelFr),
            AcquisitionDate = entry.EntryDate,
            AcquisitionValue = entry.AmountTtc,
            DurationYears = durationYears,
            CreatedAtUtc = _clock.UtcNow,
            CreatedByUserId = context.UserId
        };

    /// <summary>
    /// IsDisposed is written as a literal false rather than read from the asset.
    /// </summary>
    private static string SnapshotFixedAsset(FixedAsset asset) => Snapshot(new
    {
        asset.Id,
        asset.Label,
        asset.AcquisitionDate,
        AcquisitionValue = ExpenseLedger.ToCts(asset.AcquisitionValue),
        asset.DurationYears,
        IsDisposed = false
    });

    // ----- journalisation --------------------------

    [LoggerMessage(EventId = 5801, Level = LogLevel.Information,
        Message = "Dépense {ExpenseId} du {EntryDate} créée : {AmountCts} cts")]
    partial void LogExpenseCreated(int expenseId, DateOnly entryDate, long amountCts);

    /// <summary>
    /// These partial methods get their bodies from the LoggerMessage source generator, so message
    /// formatting is skipped when the level is disabled. Event ids run 5801–5810, then 5816–5818.
    /// </summary>
    [LoggerMessage(EventId = 5802, Level = LogLevel.Information,
        Message = "Dépense {ExpenseId} modifiée : {AmountCts} cts")]
    partial void LogExpenseUpdated(int expenseId, long amountCts);

    /// <summary>
    /// Warning level because the deletion leaves attachments detached.
    /// </summary>
    [LoggerMessage(EventId = 5803, Level = LogLevel.Warning,
        Message = "Dépense {ExpenseId} supprimée : {AttachmentCount} pièce(s) jointe(s) détachée(s)")]
    partial void LogExpenseDeleted(int expenseId, int attachmentCount);

    [LoggerMessage(EventId = 5804, Level = LogLevel.Information,
        Message = "Dépense {ExpenseId} contre-passée par {ReversalId}")]
    partial void LogExpenseReversed(int expenseId, int reversalId);

    [LoggerMessage(EventId = 5805, Level = LogLevel.Information,
        Message = "Immobilisation {FixedAssetId} créée depuis la dépense {ExpenseId} : {AmountCts} cts")]
    partial void LogFixedAssetCreated(int fixedAssetId, int expenseId, long amountCts);

    [LoggerMessage(EventId = 5806, Level = LogLevel.Information,
        Message = "Dépense de laboratoire {ExpenseId} créée : {AmountCts} cts")]
    partial void LogLabExpenseCreated(int expenseId, long amountCts);

    [LoggerMessage(EventId = 5807, Level = LogLevel.Information,
        Message = "Récurrence confirmée (rappel {ReminderId}) : dépense {ExpenseId} de {AmountCts} cts")]
    partial void LogRecurrenceConfirmed(int reminderId, int expenseId, long amountCts);

    [LoggerMessage(EventId = 5808, Level = LogLevel.Information,
        Message = "Catégorie de dépense {CategoryId} créée : {LabelFr}")]
    partial void LogCategoryCreated(int categoryId, string labelFr);

    [LoggerMessage(EventId = 5809, Level = LogLevel.Information,
        Message = "Fournisseur {SupplierId} créé : {Name}")]
    partial void LogSupplierCreated(int supplierId, string name);

    [LoggerMessage(EventId = 5810, Level = LogLevel.Information,
        Message = "Récurrence {RecurrenceId} créée : {Label}")]
    partial void LogRecurrenceCreated(int recurrenceId, string label);

    /// <summary>
    /// Logs only a count; per the message, issuing reminders writes no ledger line.
    /// </summary>
    [LoggerMessage(EventId = 5816, Level = LogLevel.Information,
        Message = "{Count} rappel(s) de récurrence émis — aucune ligne comptable (RG-M08-011)")]
    partial void LogRecurrenceRemindersCreated(int count);

    [LoggerMessage(EventId = 5817, Level = LogLevel.Information,
        Message = "Catégorie {CategoryId} déplacée (vers le haut : {MoveUp}) — rangs réécrits")]
    partial void LogCategoriesReordered(int categoryId, bool moveUp);

    /// <summary>
    /// Warning level: reversing a lab expense makes the linked voucher, identified by its number,
    /// unsettled again.
    /// </summary>
    [LoggerMessage(EventId = 5818, Level = LogLevel.Warning,
        Message = "Dépense {ExpenseId} contre-passée : le bon {Number} redevient non réglé (RG-M09-013)")]
    partial void LogLabSettlementReversed(int expenseId, string number);
}
