using System;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// A single expense line in the monthly journal.
/// Val-3: TTC + deductible VAT + deductible flag.
/// </summary>
/// <param name="Id">ExpenseEntry primary key.</param>
/// <param name="EntryDate">Date of the expense.</param>
/// <param name="Label">Label text.</param>
/// <param name="CategoryLabelFr">Category FR label for display.</param>
/// <param name="CategoryLabelAr">Category AR label for display.</param>
/// <param name="SupplierName">Supplier display name (denormalised).</param>
/// <param name="AmountTtcCts">TTC amount in centimes MAD.</param>
/// <param name="VatDeductibleCts">Deductible VAT portion in centimes MAD.</param>
/// <param name="IsDeductible">Whether this expense is VAT-deductible.</param>
/// <param name="IsLocked">Whether the parent month is locked (FIN-LOCK).</param>
public sealed record FiscalExpenseRowDto(
    int Id,
    DateOnly EntryDate,
    string Label,
    string CategoryLabelFr,
    string CategoryLabelAr,
    string? SupplierName,
    long AmountTtcCts,
    long VatDeductibleCts,
    bool IsDeductible,
    bool IsLocked);
