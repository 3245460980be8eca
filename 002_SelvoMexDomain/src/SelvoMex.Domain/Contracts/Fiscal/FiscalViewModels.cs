using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Tableau de bord fiscal de l'exercice : un seul objet léger. Tous les montants sont en centimes.
/// </summary>
public sealed record FiscalDashboardDto(
    int Year,
    TaxRegime Regime,
    // Nombre de mois clos de l'exercice.
    int ClosedMonths,
    bool HasProjection,
    long TurnoverCts,
    long DeductibleCts,
    long ProfitCts,
    long EstimatedTaxCts,
    // CA annualisé (projection), distinct du CA constaté.
    long ProjectedTurnoverCts,
    // Seuil applicable + si le CA annualisé le dépasse.
    long IfuThresholdCts,
    bool IsOverIfuThreshold,
    // Paramètre manquant pour le calcul, si applicable ; sinon null.
    string? MissingParameter,
    IReadOnlyList<FiscalDeadlineDto> Deadlines,
    int OverdueCount,
    IReadOnlyList<DeclarationRowDto> RecentDeclarations,
    // Dernier mois clos (1-12), null si aucun.
    int? LastClosedMonth);

/// <summary>Une ligne du journal des recettes de l'exercice sélectionné — en centimes.</summary>
public sealed record FiscalRevenueRowDto(
    int Id,
    DateOnly EntryDate,
    string Label,
    string PatientName,
    PaymentMethod Method,
    // Taux de TVA — null si l'écriture n'en porte pas.
    double? VatRate,
    long AmountCts,
    bool IsLocked,
    bool IsAutomatic,
    bool IsReversal);
