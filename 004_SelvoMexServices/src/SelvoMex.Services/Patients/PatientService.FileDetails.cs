/*
 * Declares private immutable records nested in PatientService that carry consultation checks, act
 * pricing and per-tooth rows as value-compared data.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Patients;

public sealed partial class PatientService
{
    /// <summary>
    /// Record equality compares CatalogPricesCts by dictionary reference, not by its entries.
    /// </summary>
    private sealed record ConsultationValidation(string? ErrorCode, Dictionary<int, long> CatalogPricesCts);

    private sealed record ConsultationSnapshot(DateOnly Date, int PractitionerId, string Reason, int? CausalToothNumber, string Observation);

    private sealed record ActPricingSnapshot(long FeeCts, long DiscountAmountCts);

    private sealed record ToothStateRow(int FdiNumber, ToothState State, DateTime RecordedAt);

    private sealed record ToothActRow(int FdiNumber, string DentalActLabelFr);

    /// <summary>
    /// Without RecordedAt, two snapshots of one tooth in the same state compare equal.
    /// </summary>
    private sealed record ToothStateSnapshot(int FdiNumber, ToothState State);
}
