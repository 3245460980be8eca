namespace SelvoMex.Domain.Contracts.Expenses;

// === Contrats du journal des charges. ===

/// <summary>Une ligne du journal des charges, déjà localisée pour l'UI.</summary>
public sealed record ExpenseRowDto(
    int Id,
    DateOnly EntryDate,
    string Label,
    string PieceRef,
    long AmountTtcCts,
    long VatDeductibleCts,
    int CategoryId,
    string CategoryLabel,
    int? SupplierId,
    string? SupplierName,
    bool IsDeductible,
    bool IsLocked,
    bool IsReversal,
    bool IsFromLab,
    int AttachmentCount);

/// <summary>Une ligne de synthèse (par catégorie ou par fournisseur).</summary>
public sealed record ExpenseBreakdownDto(int Id, string Label, long AmountCts, int LineCount);

/// <summary>
/// Journal des charges sur une plage de dates, avec les synthèses utiles à la vue :
/// total TTC, part déductible, TVA récupérable, reclassements en attente, répartitions par
/// catégorie et par fournisseur, et indicateur de mois clos.
/// </summary>
public sealed record ExpenseJournalDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ExpenseRowDto> Rows,
    long TotalTtcCts,
    long DeductibleCts,
    long VatDeductibleCts,
    int ToReclassifyCount,
    IReadOnlyList<ExpenseBreakdownDto> ByCategory,
    IReadOnlyList<ExpenseBreakdownDto> BySupplier,
    bool IsMonthLocked);
