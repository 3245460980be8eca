/*
 * Searches active medications and loads active prescription templates for the doctor's workspace,
 * both as untracked reads from _db. The medication search filters by a pattern built from the
 * trimmed query, sorts, caps the result at 50 rows and converts those rows to DTOs in a second
 * step. The template lookup projects each template with its lines ordered by display order.
 */
using System.Security.Cryptography;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Prescriptions;

public sealed partial class PrescriptionService : IPrescriptionService
{
    public async Task<IReadOnlyList<MedicationDto>> SearchMedicationsAsync(string query, CancellationToken cancellationToken = default)
    {
        // The null-conditional lets a null query through to the length check. For example, " a "
        // trims to "a", length 1, so an empty list returns without querying the database.
        var trimmed = query?.Trim();
        if (trimmed is null || trimmed.Length < 2)
            return Array.Empty<MedicationDto>();

        // Id is the last sort key so rows tied on name, form and strength keep a fixed order,
        // which makes which 50 rows Take returns repeatable.
        var rows = await ApplyWordPrefixFilter(
                _db.Medications
                    .AsNoTracking()
                    .Where(m => m.IsActive),
                BuildWordPrefixPattern(trimmed))
            .OrderBy(m => m.CommercialName)
            .ThenBy(m => m.Form)
            .ThenBy(m => m.Strength)
            .ThenBy(m => m.Id)
            .Take(50)
            .Select(m => new MedicationRow(
                m.Id,
                m.CommercialName,
                m.Inn,
                m.Form,
                m.Strength,
                m.Packaging,
                m.AllergyFamily,
                m.IsCustom,
                m.IsActive))
            .ToListAsync(cancellationToken);

        // Conversion runs only after ToListAsync has materialized the rows.
        return await ToDtosAsync(rows, cancellationToken);
    }

    public async Task<PrescriptionTemplateDto?> GetTemplateAsync(int templateId, CancellationToken cancellationToken = default)
    {
        // Lines without a medication get null medication fields rather than failing. Lines with
        // equal DisplayOrder fall back to Id, so their order stays stable.
        return await _db.PrescriptionTemplates.AsNoTracking()
            .Where(t => t.Id == templateId && t.IsActive)
            .Select(t => new PrescriptionTemplateDto(
                t.Id,
                t.Name,
                t.Lines.OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).Select(l => new PrescriptionTemplateLineDto(
                    l.Id,
                    l.MedicationId,
                    l.Medication != null ? l.Medication.CommercialName : null,
                    l.Medication != null ? l.Medication.Inn : null,
                    l.Medication != null ? l.Medication.Form : null,
                    l.Medication != null ? l.Medication.Strength : null,
                    l.FreeText,
                    l.Dosage,
                    l.DurationDays,
                    l.DisplayOrder)).ToList(),
                t.CreatedAtUtc,
                t.UpdatedAtUtc))
            .FirstOrDefaultAsync(cancellationToken);
    }
}
