/*
 * Reverses manual revenue entries and supplies shared helpers for loading rows, grouping totals,
 * checking closures and fiscal locks, building results, writing audit rows and logging.
 * ReverseManualEntryAsync first checks the caller's role and the entry's shape without a
 * transaction. It then opens a transaction, takes the cash-desk lock, rechecks state that
 * concurrent writers could change, inserts a negated entry, adds an audit row and commits.
 * AddAudit only stages a row, so callers must save afterwards. The day always comes from the
 * injected clock, and dates and amounts are formatted with the invariant culture.
 */
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Globalization;
using System.Text.Json;
using static SelvoMex.Services.Payments.ReceivableLedger;

namespace SelvoMex.Services.Revenues;

/// <summary>
/// Service applicatif du livre-journal des encaissements et de l'historique
/// des clôtures.
/// </summary>
/// <remarks>
/// Une seule clôture active par jour ; une clôture annulée n'en bloque plus la
/// saisie. Les écritures prennent le verrou de caisse dans leur transaction.
/// Aucun <c>DateOnly.FromDateTime(DateTime.Now)</c> : la date passe
/// toujours par <see cref="IClock"/>.
/// </remarks>
public sealed partial class RevenueService : IRevenueService
{
    /// <summary>
    /// Web defaults write camelCase property names, so audit snapshots come out as amountCts,
    /// totalCts and lineCount.
    /// </summary>
    private static readonly JsonSerializerOptions AuditJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Contre-passe une saisie manuelle, sauf : une recette liée à un
    /// versement, une contre-passation, une recette déjà contre-passée, ou un
    /// jour clôturé / un mois fiscalement verrouillé.
    /// </summary>
    public async Task<RevenueOperationResult<RevenueEntryDto>> ReverseManualEntryAsync(
        int entryId,
        RevenueActionContext context,
        CancellationToken cancellationToken = default)
    {
        // A null context throws instead of returning a result, because Role, UserId and
        // WorkstationId are read later.
        ArgumentNullException.ThrowIfNull(context);

        // Any role other than Admin gets Forbidden before the database is queried.
        if (context.Role != SelvoMex.Domain.Enums.UserRole.Admin)
        {
            return new RevenueOperationResult<RevenueEntryDto>(
                RevenueOperationStatus.Forbidden, null, "ERR-M07-05");
        }

        // The original is read without tracking, so the later saves write only the new reversal
        // and the audit row, never the original.
        var entry = await _db.RevenueEntries.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == entryId, cancellationToken);
        if (entry is null)
        {
            return new RevenueOperationResult<RevenueEntryDto>(RevenueOperationStatus.NotFound, null);
        }

        // L'anomalie orpheline se traite par "Réparer le versement" : la contre-
        // passer avant la réparation laisserait le versement irrésolu.
        if (entry.PaymentId is not null)
        {
            return Conflict<RevenueEntryDto>("ERR-M07-06");
        }

        // Une contre-passation n'est pas contre-passable.
        if (entry.ReversalOfRevenueEntryId is not null)
        {
            return Conflict<RevenueEntryDto>("ERR-M07-11");
        }

        // Today is read once so that the reversal date and the closure and lock checks use the
        // same day, even if the clock passes midnight during the call.
        var today = _clock.Today;

        // Early exits roll back explicitly; an exception before commit leaves the transaction
        // uncommitted, and disposal ends it.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

        // The lock is taken before the rechecks, so two concurrent reversals of one entry run one
        // after the other, and the second sees the first's committed reversal.
        await CashDeskLedger.LockCashDeskAsync(_db, cancellationToken);

        // Dans la transaction verrouillée : une contre-passation concurrente
        // déjà validée est visible ici.
        var alreadyReversed = await _db.RevenueEntries
            .AnyAsync(r => r.ReversalOfRevenueEntryId == entryId, cancellationToken);
        if (alreadyReversed)
        {
            await transaction.RollbackAsync(cancellationToken);
            return Conflict<RevenueEntryDto>("ERR-M07-10");
        }

        // The check uses today's date, not the original entry's date: an entry from the 3rd
        // reversed on the 5th is blocked only by an active closure on the 5th or a lock on the
        // 5th's month. Reversed closures do not block.
        var blocked = await ActiveClosureIdAsync(today, cancellationToken) is not null
            || await IsMonthFiscallyLockedAsync(today, cancellationToken);
        if (blocked)
        {
            await transaction.RollbackAsync(cancellationToken);
            return Conflict<RevenueEntryDto>("ERR-M07-04");
        }

        // The copy keeps method, practitioner, patient and VAT and negates the amount, so an
        // original and its reversal net to zero in every method and practitioner total. It is
        // dated today.
        var reversal = new RevenueEntry
        {
            EntryDate = today,
            Amount = -entry.Amount,
            Method = entry.Method,
            Label = entry.Label,
            PatientId = entry.PatientId,
            PractitionerId = entry.PractitionerId,
            VatRate = entry.VatRate,
            ReversalOfRevenueEntryId = entry.Id,
            CreatedAtUtc = _clock.UtcNow,
            CreatedByUserId = context.UserId,
        };

        _db.RevenueEntries.Add(reversal);
        // The reversal row is saved first and the audit row in a second save. Both are inside the
        // transaction, so either both commit or neither does.
        await _db.SaveChangesAsync(cancellationToken);

        // The audit row is keyed on the original entry's id. Its before snapshot holds the
        // original amount in cts, and its after snapshot holds 0, the net once reversed.
        AddAudit("RevenueEntry", entry.Id, ReverseAction, context,
            SnapshotEntry(entry.Amount.ToCts()), SnapshotEntry(0L));

        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // The log line is written only after a successful commit.
        LogEntryReversed(entry.Id, reversal.Id);

        // The row is reloaded through the shared query so that the DTO carries the same derived
        // fields as listings. If the query finds nothing, the status is still Success with a null
        // value.
        var dto = await LoadRowAsync(reversal.Id, cancellationToken);
        return new RevenueOperationResult<RevenueEntryDto>(RevenueOperationStatus.Success, dto);
    }

    /// <summary>Charge une recette par identifiant.</summary>
    private async Task<RevenueEntryDto?> LoadRowAsync(int entryId, CancellationToken cancellationToken)
        => (await LoadRowsAsync(r => r.Id == entryId, cancellationToken)).FirstOrDefault();

    /// <summary>Agrège les encaissements par mode d'encaissement.</summary>
    private static List<MethodTotalDto> TotalsByMethod(IReadOnlyList<RevenueEntryDto> rows)
    {
        // Each group sums AmountCts, so reversals lower the total but still count as lines. For
        // example, Cash rows of 5000 and -5000 cts give a total of 0 and a count of 2.
        return rows
            .GroupBy(r => r.Method)
            .OrderBy(g => g.Key)
            .Select(g => new MethodTotalDto(g.Key, g.Sum(r => r.AmountCts), g.Count()))
            .ToList();
    }

    /// <summary>
    /// Agrège les encaissements par praticien — les recettes sans praticien
    /// en dernier.
    /// </summary>
    private static List<PractitionerTotalDto> TotalsByPractitioner(IReadOnlyList<RevenueEntryDto> rows)
    {
        // Ordering on the boolean puts false (a practitioner is set) before true (no
        // practitioner), then sorts names with the current culture. Rows with the same id but
        // different names form separate groups.
        return rows
            .GroupBy(r => new { r.PractitionerId, r.PractitionerName })
            .OrderBy(g => g.Key.PractitionerId is null)
            .ThenBy(g => g.Key.PractitionerName, StringComparer.CurrentCulture)
            .Select(g => new PractitionerTotalDto(g.Key.PractitionerId, g.Key.PractitionerName, g.Sum(r => r.AmountCts), g.Count()))
            .ToList();
    }

    /// <summary>
    /// Returns null when the day has no closure that is not reversed, so reversing a closure
    /// reopens the day for entries.
    /// </summary>
    private Task<int?> ActiveClosureIdAsync(DateOnly day, CancellationToken cancellationToken)
        => _db.CashClosures
            .Where(c => c.ClosureDate == day && !c.IsReversed)
            .Select(c => (int?)c.Id)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// A lock covers a whole calendar month: any day in a locked year and month is blocked.
    /// </summary>
    private Task<bool> IsMonthFiscallyLockedAsync(DateOnly day, CancellationToken cancellationToken)
        => _db.FiscalPeriodLocks.AnyAsync(
            l => l.Year == day.Year && l.Month == day.Month, cancellationToken);

    /// <summary>
    /// Both factories return no value (default for T) with an error code and an optional argument
    /// used to format the message.
    /// </summary>
    private static RevenueOperationResult<T> Invalid<T>(string errorCode, string? argument = null)
        => new(RevenueOperationStatus.InvalidInput, default, errorCode, argument);

    private static RevenueOperationResult<T> Conflict<T>(string errorCode, string? argument = null)
        => new(RevenueOperationStatus.Conflict, default, errorCode, argument);

    /// <summary>
    /// Matches only a wrapped PostgreSQL unique violation on the closure-date index, so a caller
    /// can turn a concurrent same-day closure insert into a Conflict. Any other inner exception or
    /// constraint gives false.
    /// </summary>
    private static bool IsClosureDateConflict(DbUpdateException exception)
        => exception.InnerException is Npgsql.PostgresException pg
           && pg.SqlState == UniqueViolation
           && pg.ConstraintName == ClosureDateIndex;

    /// <summary>Date AAAA-MM-JJ pour arguments d'erreur et audit.</summary>
    private static string Iso(DateOnly date) => date.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Montant en dinars (culture invariante) pour arguments d'erreur.</summary>
    private static string FormatDinars(long centimes)
        => centimes.FromCts().ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The totals are serialized as-is in cts, with no formatting to dinars.
    /// </summary>
    private static string SnapshotClosure(long totalCts, int lineCount)
        => JsonSerializer.Serialize(new { TotalCts = totalCts, LineCount = lineCount }, AuditJsonOptions);

    private static string SnapshotEntry(long amountCts)
        => JsonSerializer.Serialize(new { AmountCts = amountCts }, AuditJsonOptions);

    /// <summary>
    /// The row is only added to the context; nothing is persisted until the caller calls
    /// SaveChangesAsync. The entity id and workstation id are stored as strings.
    /// </summary>
    private void AddAudit(
        string entityType, int entityId, string action, RevenueActionContext context,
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
            OccurredAtUtc = _clock.UtcNow,
        });
    }

    /// <summary>
    /// These log methods are source-generated. Event ids 5701 to 5706 tell closure, rejection,
    /// reversal, manual entry, entry reversal and orphan repair apart, and amounts are logged in
    /// cts.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 5701, Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Clôture de caisse {ClosureId} du {ClosureDate} : {LineCount} ligne(s), {TotalCts} cts")]
    private partial void LogClosureCompleted(int closureId, DateOnly closureDate, long totalCts, int lineCount);

    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 5702, Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Clôture du {ClosureDate} refusée : écart de rapprochement de {VarianceCts} cts")]
    private partial void LogClosureRejected(DateOnly closureDate, long varianceCts);

    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 5703, Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Clôture {ClosureId} du {ClosureDate} invalidée : {LineCount} ligne(s) rouvertes")]
    private partial void LogClosureReversed(int closureId, DateOnly closureDate, int lineCount);

    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 5704, Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Saisie manuelle {EntryId} du {EntryDate} : {AmountCts} cts")]
    private partial void LogManualEntryAdded(int entryId, DateOnly entryDate, long amountCts);

    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 5705, Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Recette {EntryId} contre-passée par {ReversalId}")]
    private partial void LogEntryReversed(int entryId, int reversalId);

    [Microsoft.Extensions.Logging.LoggerMessage(
        EventId = 5706, Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Versement orphelin {PaymentId} réparé : recette {EntryId} créée")]
    private partial void LogOrphanRepaired(int paymentId, int entryId);

    /// <summary>Rapprochement versements / recettes liées d'une journée.</summary>
    private sealed partial record Reconciliation(
        long PaymentsCts,
        long LinkedRevenueCts,
        long VarianceCts,
        IReadOnlyList<ClosureAnomalyDto> Anomalies)
    {
        /// <summary>
        /// Balanced only at exactly zero variance, so a difference of a single cts makes it
        /// unbalanced.
        /// </summary>
        public bool IsBalanced => VarianceCts == 0L;
    }
}
