/*
 * Manages the dental act catalogue and bulk-imports medications. Act writes go through
 * ValidateAsync (non-negative price, unique code) and then Apply, which copies the request onto
 * the entity and converts the price from cents; ToDto converts it back. ReferencedActIdsAsync
 * finds the acts in use from performed acts and treatment plan items. That result flags list rows
 * and blocks deletion. Each write adds an audit entry through Audit before the final save.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Data.Seeding;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Payments;

namespace SelvoMex.Services.Settings;

/// <summary>
/// Catalogue (M18) : actes dentaires (code <c>PREFIXE-NNN</c> par famille, prix en centimes
/// côté contrat) et import du catalogue des médicaments au format de <c>medications.csv</c>
/// (<c>NomCommercial;DCI;Forme;Dosage;Conditionnement</c>, une ligne d'en-tête).
/// </summary>
public sealed class CatalogService(SelvoMexDbContext db, IClock clock) : ICatalogService
{
    /// <summary>
    /// Fields per CSV row: commercial name, INN, form, strength, packaging.
    /// </summary>
    private const int MedicationColumnCount = 5;

    /// <inheritdoc />
    public async Task<IReadOnlyList<DentalActListItemDto>> ListActsAsync(
        string? search = null, ActCategory? category = null, CancellationToken cancellationToken = default)
    {
        var query = db.DentalActs.AsNoTracking();
        if (category is { } family)
        {
            query = query.Where(a => a.Category == family);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Matches the code, the Arabic label, or the French label with accents removed on both
            // sides, so an accented query still finds an unaccented label. Matching ignores case.
            var pattern = "%" + search.Trim() + "%";
            query = query.Where(a => EF.Functions.ILike(a.Code, pattern)
                || EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(a.LabelFr), SelvoMexDbFunctions.Unaccent(pattern))
                || EF.Functions.ILike(a.LabelAr, pattern));
        }

        var acts = await query.OrderBy(a => a.Code).ToListAsync(cancellationToken);
        // The reference flags come from one set of all used act ids, loaded once rather than once
        // per act.
        var referenced = await ReferencedActIdsAsync(cancellationToken);
        return acts.ConvertAll(a => ToDto(a, referenced.Contains(a.Id)));
    }

    /// <inheritdoc />
    public async Task<string> SuggestCodeAsync(ActCategory category, CancellationToken cancellationToken = default)
    {
        var prefix = CodePrefix(category) + "-";
        var codes = await db.DentalActs.AsNoTracking()
            .Where(a => a.Code.StartsWith(prefix))
            .Select(a => a.Code)
            .ToListAsync(cancellationToken);
        // Suffixes after the prefix are parsed strictly, and anything unparsable counts as 0. With
        // DC-001, DC-007 and DC-X7 the maximum is 7, giving DC-008. With no codes the result is
        // DC-001. The '000' format pads to three digits but allows more, such as 1000.
        var next = codes
            .Select(c => int.TryParse(c[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
        return prefix + next.ToString("000", CultureInfo.InvariantCulture);
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult<DentalActListItemDto>> CreateActAsync(
        SaveDentalActRequest request, SettingActionContext context, CancellationToken cancellationToken = default)
    {
        // Validation errors are copied into the generic result type.
        var invalid = await ValidateAsync(request, null, cancellationToken);
        if (invalid is not null)
        {
            return new(invalid.Status, ErrorCode: invalid.ErrorCode, SettingKey: invalid.SettingKey);
        }

        var act = new DentalAct { CreatedAtUtc = clock.UtcNow };
        Apply(act, request);
        db.DentalActs.Add(act);
        // The first save assigns act.Id for the audit entry.
        await db.SaveChangesAsync(cancellationToken);
        Audit(act.Id, "DentalActCreated", context);
        await db.SaveChangesAsync(cancellationToken);
        // A newly created act cannot yet be referenced, so the flag is false without a query.
        return new(SettingOperationStatus.Success, ToDto(act, false));
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult<DentalActListItemDto>> UpdateActAsync(
        int actId, SaveDentalActRequest request, SettingActionContext context, CancellationToken cancellationToken = default)
    {
        var act = await db.DentalActs.FirstOrDefaultAsync(a => a.Id == actId, cancellationToken);
        if (act is null)
        {
            return new(SettingOperationStatus.NotFound);
        }

        // Passing actId lets the act keep its own code without a clash.
        var invalid = await ValidateAsync(request, actId, cancellationToken);
        if (invalid is not null)
        {
            return new(invalid.Status, ErrorCode: invalid.ErrorCode, SettingKey: invalid.SettingKey);
        }

        Apply(act, request);
        Audit(act.Id, "DentalActUpdated", context);
        await db.SaveChangesAsync(cancellationToken);
        var referenced = await ReferencedActIdsAsync(cancellationToken);
        return new(SettingOperationStatus.Success, ToDto(act, referenced.Contains(act.Id)));
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult> DeleteActAsync(
        int actId, SettingActionContext context, CancellationToken cancellationToken = default)
    {
        var act = await db.DentalActs.FirstOrDefaultAsync(a => a.Id == actId, cancellationToken);
        if (act is null)
        {
            return new(SettingOperationStatus.NotFound);
        }

        // Un acte déjà utilisé reste au catalogue (il se désactive) : l'historique le référence.
        if ((await ReferencedActIdsAsync(cancellationToken)).Contains(actId))
        {
            return new(SettingOperationStatus.Invalid, SettingErrorCodes.ActInUse, nameof(DentalAct.Code));
        }

        // The deletion and its audit entry are saved together.
        db.DentalActs.Remove(act);
        Audit(actId, "DentalActDeleted", context);
        await db.SaveChangesAsync(cancellationToken);
        return new(SettingOperationStatus.Success);
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult<MedicationImportResultDto>> ImportMedicationsAsync(
        Stream content, SettingActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        using var reader = new StreamReader(content, Encoding.UTF8);
        var header = await reader.ReadLineAsync(cancellationToken);
        // Only the header's column count is checked, not its names. An empty stream fails here.
        if (header is null || header.Split(';').Length < MedicationColumnCount)
        {
            return new(SettingOperationStatus.Invalid, ErrorCode: SettingErrorCodes.MedicationCsvInvalid);
        }

        // Keys of existing medications are name|form|strength, compared exactly and with case.
        // Rows join the same set as they are read, so a duplicate within the file is also ignored.
        var existingKeys = new HashSet<string>(
            await db.Medications.Select(m => m.CommercialName + "|" + m.Form + "|" + m.Strength).ToListAsync(cancellationToken),
            StringComparer.Ordinal);
        // lineNumber starts at 1 for the header, so the first data row is reported as 2. Blank
        // lines advance the count but are not reported.
        int added = 0, ignored = 0, lineNumber = 1;
        var failedLines = new List<int>();
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
        {
            lineNumber++;
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var columns = line.Split(';').Select(c => c.Trim()).ToArray();
            // A row fails if it has fewer than five fields or lacks a commercial name or INN.
            // Form, strength and packaging may be empty.
            if (columns.Length < MedicationColumnCount || columns[0].Length == 0 || columns[1].Length == 0)
            {
                failedLines.Add(lineNumber);
                continue;
            }

            if (!existingKeys.Add(columns[0] + "|" + columns[2] + "|" + columns[3]))
            {
                ignored++;
                continue;
            }

            // Empty packaging is stored as null, the allergy family is derived from the INN
            // column, and imported rows are marked custom.
            db.Medications.Add(new Medication
            {
                CommercialName = columns[0],
                Inn = columns[1],
                Form = columns[2],
                Strength = columns[3],
                Packaging = columns[4].Length == 0 ? null : columns[4],
                AllergyFamily = DbSeeder.ResolveAllergyFamily(columns[1]),
                IsCustom = true,
            });
            added++;
        }

        // One audit entry with entity id 0 covers the whole import. A single save writes it
        // together with all added rows.
        Audit(0, "MedicationsImported", context);
        await db.SaveChangesAsync(cancellationToken);
        return new(SettingOperationStatus.Success, new MedicationImportResultDto(added, ignored, failedLines.Count, failedLines));
    }

    private async Task<SettingOperationResult?> ValidateAsync(SaveDentalActRequest request, int? actId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.PriceCts < 0)
        {
            return new(SettingOperationStatus.Invalid, SettingErrorCodes.ActPriceNegative, nameof(request.PriceCts));
        }

        var code = request.Code.Trim();
        // On create, actId is null and no row is excluded. On update, the act's own row is
        // excluded.
        bool taken = await db.DentalActs.AnyAsync(a => a.Code == code && a.Id != actId, cancellationToken);
        return taken ? new(SettingOperationStatus.Invalid, SettingErrorCodes.ActCodeTaken, nameof(request.Code)) : null;
    }

    private static void Apply(DentalAct act, SaveDentalActRequest request)
    {
        act.Code = request.Code.Trim();
        act.LabelFr = request.LabelFr.Trim();
        act.LabelAr = request.LabelAr.Trim();
        act.Category = request.Category;
        act.Price = ReceivableLedger.FromCts(request.PriceCts);
        act.IsActive = request.IsActive;
    }

    /// <summary>
    /// Union removes duplicate ids in the query, and the set gives quick lookups.
    /// </summary>
    private async Task<HashSet<int>> ReferencedActIdsAsync(CancellationToken cancellationToken) =>
        (await db.PerformedActs.Select(p => p.DentalActId)
            .Union(db.TreatmentPlanItems.Select(i => i.DentalActId))
            .ToListAsync(cancellationToken)).ToHashSet();

    private static DentalActListItemDto ToDto(DentalAct act, bool isReferenced) =>
        new(act.Id, act.Code, act.LabelFr, act.LabelAr, act.Category, ReceivableLedger.ToCts(act.Price), act.IsActive, isReferenced);

    /// <summary>
    /// Maps each family to its code prefix. Any value not listed falls to IMP.
    /// </summary>
    private static string CodePrefix(ActCategory category) => category switch
    {
        ActCategory.DC => "DC",
        ActCategory.ODF => "ODF",
        ActCategory.PARO => "PARO",
        ActCategory.PATHO => "PATHO",
        ActCategory.Prosthesis => "PRO",
        _ => "IMP",
    };

    /// <summary>
    /// Entries are recorded under entity type DentalAct with the given id, and the caller saves
    /// them.
    /// </summary>
    private void Audit(int entityId, string action, SettingActionContext context) =>
        db.AuditLogs.Add(new AuditLog
        {
            EntityType = nameof(DentalAct),
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = clock.UtcNow,
        });
}
