/*
 * Input for saving an expense; PieceRef and SupplierId may be null, and amounts are long integers.
 */
namespace SelvoMex.Domain.Contracts.Expenses;

public sealed record SaveExpenseRequest(
  DateOnly EntryDate,
  string Label,
  string? PieceRef,
  long AmountTtcCts,
  long VatDeductibleCts,
  int CategoryId,
  int? SupplierId,
  bool IsDeductible
);
