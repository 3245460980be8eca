/*
 * Immutable records for recurring expense templates and the pending reminders raised from them,
 * each with a category label beside or in place of its id.
 */
namespace SelvoMex.Domain.Contracts.Expenses;

public sealed record RecurringExpenseDto(
  int Id,
  string Label,
  long AmountTtcCts,
  int CategoryId,
  string CategoryLabel,
  int? SupplierId,
  string? SupplierName,
  int DayOfMonth,
  string? LastGeneratedPeriod,
  bool IsActive
);

public sealed record PendingRecurrenceDto(
  int ReminderId,
  int TemplateId,
  string Label,
  long AmountTtcCts,
  string CategoryLabel,
  DateOnly DueDate
);
