/*
 * Pairs the saved expense's detail with a fixed-asset suggestion flag and its threshold amount.
 */
namespace SelvoMex.Domain.Contracts.Expenses;

public sealed record SaveExpenseResultDto(
  ExpenseDetailDto Detail,
  bool FixedAssetSuggested,
  long FixedAssetThresholdCts);
