namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// Control de precios: <c>FeeCts</c> es opcional.
/// <c>DiscountAmountCts</c> descuento en centavos (default 0).
/// </summary>
public sealed record CreatePerformedActRequest(
    int DentalActId,
    int? ToothNumber = null,
    long? FeeCts = null,
    long DiscountAmountCts = 0L);
