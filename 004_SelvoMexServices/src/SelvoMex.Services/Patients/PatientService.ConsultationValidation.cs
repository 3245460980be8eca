/*
 * Checks a consultation request and its performed acts, returning either an error code or a map
 * from dental act id to price converted with ToCts. The in-memory checks on practitioner id, date,
 * tooth numbers and amounts run first, and the database is queried only after they pass.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Patients;

public sealed partial class PatientService : IPatientService
{
    // ── Shared server-side validation ───────────────────────────────────────────────────────────────────────
    private async Task<ConsultationValidation> ValidateConsultationAsync(CreateConsultationRequest request, IReadOnlyList<CreatePerformedActRequest> acts, CancellationToken cancellationToken)
    {
        // A non-positive id gets the same code as an unknown practitioner, without a database
        // query.
        if (request.PractitionerId <= 0)
            return new ConsultationValidation("ERR-M01-09", null);

        // Only future dates fail; today passes.
        if (request.Date > _clock.Today)
            return new ConsultationValidation("ERR-M01-10", null);

        if (FdiToothNumber.IsInvalidWhenProvided(request.CausalToothNumber)) return new ConsultationValidation("ERR-M01-05", null);
        foreach (CreatePerformedActRequest act in acts)
        {
            if (FdiToothNumber.IsInvalidWhenProvided(act.ToothNumber))
                return new ConsultationValidation("ERR-M01-05", null);
            // A missing fee passes, and zero amounts are accepted.
            if ((act.FeeCts.HasValue && act.FeeCts.Value < 0) || act.DiscountAmountCts < 0)
                return new ConsultationValidation("ERR-M01-11", null);
        }

        if (!await _db.Practitioners.AnyAsync(p => p.Id == request.PractitionerId, cancellationToken))
            return new ConsultationValidation("ERR-M01-09", null);

        // Duplicates collapse, so acts [3, 3, 7] give ids [3, 7], and two found rows pass the
        // count check.
        var actIds = acts.Select(a => a.DentalActId).Distinct().ToList();
        var actRows = await _db.DentalActs.AsNoTracking()
            .Where(a => actIds.Contains(a.Id))
            .Select(a => new { a.Id, a.Price })
            .ToListAsync(cancellationToken);
        // A missing act returns neither an error code nor prices.
        if (actRows.Count != actIds.Count)
            return new ConsultationValidation(null, null);

        return new ConsultationValidation(null, actRows.ToDictionary(a => a.Id, a => ToCts(a.Price)));
    }
}
