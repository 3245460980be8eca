/*
 * Carries an expense id and a duration in years for creating a fixed asset.
 */
namespace SelvoMex.Domain.Contracts.Expenses;

public sealed record CreateFixedAssetRequest(
  int ExpenseId,
  int DurationYears);
