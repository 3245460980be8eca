namespace SelvoMex.Domain.Contracts.Documents;

// One billing line on the Récapitulatif des prix. ToothNumber is set only when
// the line applies to a specific tooth.
public sealed record BillingLineDto(
    LocalizedLabel Label,
    int? ToothNumber,
    double Quantity,
    long UnitPriceCts,
    long LineTotalCts);
