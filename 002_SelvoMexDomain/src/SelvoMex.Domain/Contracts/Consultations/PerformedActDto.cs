using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// A single act executed within a consultation, with the act's code and
/// labels, the treated tooth if any, and its fee and discount.
/// </summary>
public sealed record PerformedActDto(
    int Id,
    int ConsultationId,
    int DentalActId,
    string DentalActCode,
    string DentalActLabelFr,
    string? DentalActLabelAr,
    int? ToothNumber,
    long FeeCts,
    long DiscountAmountCts);
