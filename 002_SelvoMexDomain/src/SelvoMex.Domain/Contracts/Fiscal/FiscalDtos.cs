namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Journal des dépenses du mois.
/// </summary>
/// <param name="Year">Annee civile.</param>
/// <param name="Month">Mois (1..12).</param>
/// <param name="IsLocked">Vrai si le mois est cloture (saisie figee).</param>
/// <param name="Rows">Depenses du mois.</param>
/// <param name="CategoryTotals">Sous-totaux par rubrique fiscale (TTC).</param>
/// <param name="TotalTtcCts">Total TTC du mois en centimes.</param>
/// <param name="VatDeductibleCts">TVA deductible du mois en centimes.</param>
public sealed record FiscalExpenseJournalDto(
    int Year,
    int Month,
    bool IsLocked,
    IReadOnlyList<FiscalExpenseRowDto> Rows,
    IReadOnlyList<FiscalCategoryTotalDto> CategoryTotals,
    long TotalTtcCts,
    long VatDeductibleCts);

/// <summary>
/// Apercu de cloture d'un mois.
/// </summary>
/// <param name="Year">Annee visee.</param>
/// <param name="Month">Mois vise (1..12).</param>
/// <param name="IsClosable">Vrai = la cloture peut etre executee.</param>
/// <param name="PaymentsCts">Total encaisse du mois en centimes.</param>
/// <param name="AutoRevenueCts">Total des recettes auto du mois.</param>
/// <param name="VarianceCts">Ecart en centimes.</param>
/// <param name="RevenueCount">Nombre de recettes saisies du mois.</param>
/// <param name="ExpenseCount">Nombre de depenses saisies du mois.</param>
/// <param name="PendingDotations">
/// Amortissements qui seraient generes par la cloture.
/// </param>
public sealed record MonthClosurePreviewDto(
    int Year,
    int Month,
    bool IsClosable,
    long PaymentsCts,
    long AutoRevenueCts,
    long VarianceCts,
    int RevenueCount,
    int ExpenseCount,
    IReadOnlyList<PendingDotationDto> PendingDotations);

/// <summary>
/// Une dotation due pour un bien amortissable.
/// </summary>
/// <param name="FixedAssetId">Bien concerne.</param>
/// <param name="Label">Designation du bien.</param>
/// <param name="AmountCts">Montant a doter en centimes.</param>
public sealed record PendingDotationDto(
    int FixedAssetId,
    string Label,
    long AmountCts);

/// <summary>
/// Requete de cloture d'un mois.
/// </summary>
/// <param name="Year">Annee.</param>
/// <param name="Month">Mois (1..12).</param>
public sealed record CloseMonthRequest(int Year, int Month);

/// <summary>
/// Resultat d'une cloture effectuee.
/// </summary>
/// <param name="Year">Annee.</param>
/// <param name="Month">Mois.</param>
/// <param name="LockedRevenueCount">Recettes figees.</param>
/// <param name="LockedExpenseCount">Depenses figees.</param>
/// <param name="GeneratedDotations">Amortissements crees.</param>
public sealed record CloseMonthResultDto(
    int Year,
    int Month,
    int LockedRevenueCount,
    int LockedExpenseCount,
    IReadOnlyList<PendingDotationDto> GeneratedDotations);
