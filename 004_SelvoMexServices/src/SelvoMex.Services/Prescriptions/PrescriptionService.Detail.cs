/*
 * Fetches one prescription by id with its patient and practitioner names, its ordered lines with
 * medication details, and whether a prescription-type printable document exists for it. The
 * database query fills a flat PrescriptionRow, which is then mapped into the PrescriptionDto that
 * callers receive.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Prescriptions;

/// <summary>
/// Implementation of <see cref="IPrescriptionService"/>.
///
/// Detail reads project to <c>PrescriptionDto</c> /
/// <c>PrescriptionTemplateDto</c> in a single SQL round-trip, without change
/// tracking and with <c>IgnoreQueryFilters()</c>.
/// </summary>
public sealed partial class PrescriptionService : IPrescriptionService
{
    /// <summary>
    /// Returns null when no prescription has this id. Query filters are bypassed, so rows that
    /// global filters would normally hide are still found. Lines are sorted by DisplayOrder, with
    /// Id breaking ties. A line without a medication gets null name, INN, form and strength,
    /// leaving FreeText as its description. IsPrinted is true when any printable document of type
    /// Prescription has SourceEntityId equal to this prescription's id.
    /// </summary>
    public async Task<PrescriptionDto?> GetPrescriptionAsync(int prescriptionId, CancellationToken cancellationToken = default)
    {
        // The printed flag comes from a correlated PrintableDocuments
        // subquery; the flat row is post-processed in C#.
        var row = await _db.Prescriptions
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(p => p.Id == prescriptionId)
            .Select(p => new PrescriptionRow(
                p.Id,
                p.Number,
                p.PatientId,
                p.Patient.LastName,
                p.Patient.FirstName,
                p.PractitionerId,
                p.Practitioner.FullName,
                p.ConsultationId,
                p.IssuedDate,
                p.PatientWeightKg,
                p.Language,
                p.Notes,
                _db.PrintableDocuments.Any(d =>
                    (int)d.Type == (int)DocumentType.Prescription
                    && d.SourceEntityId == p.Id),
                p.CreatedAtUtc,
                p.UpdatedAtUtc,
                p.Lines.OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id)
                    .Select(l => new PrescriptionLineDto(
                        l.Id,
                        l.MedicationId,
                        l.Medication != null ? l.Medication.CommercialName : null,
                        l.Medication != null ? l.Medication.Inn : null,
                        l.Medication != null ? l.Medication.Form : null,
                        l.Medication != null ? l.Medication.Strength : null,
                        l.FreeText,
                        l.Dosage,
                        l.DurationDays,
                        l.DisplayOrder))
                    .ToList()))
            .FirstOrDefaultAsync(cancellationToken);
        // A missing row becomes null. Otherwise the names go through FullName, the weight is
        // converted to a nullable decimal (null stays null), and the projected line list is passed
        // on unchanged.
        return row == null ? null : new PrescriptionDto(
            row.Id, row.Number, row.PatientId,
            FullName(row.LastName, row.FirstName),
            row.PractitionerId, row.PractitionerName,
            row.ConsultationId, row.IssuedDate,
            row.PatientWeightKg == null ? null : (decimal?)row.PatientWeightKg,
            row.Language, row.Notes, row.IsPrinted, row.Lines,
            row.CreatedAtUtc, row.UpdatedAtUtc);
    }
}
