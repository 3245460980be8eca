namespace SelvoMex.Domain.Contracts.Expenses;

// Confirms a recurring-expense reminder with the amount actually paid (TTC, in cents).
public sealed record ConfirmRecurrenceRequest(int ReminderId, long AmountTtcCts);

// Creates or updates an expense category, labelled in French and Arabic.
public sealed record SaveExpenseCategoryRequest(
    string LabelFr,
    string LabelAr,
    bool IsDeductibleByDefault);

// Creates or updates a supplier. Phone/Address/Notes are optional.
public sealed record SaveSupplierRequest(
    string Name,
    string? Phone,
    string? Address,
    string? Notes);

// Creates or updates a recurring expense, due each month on DayOfMonth.
public sealed record SaveRecurringExpenseRequest(
    string Label,
    long AmountTtcCts,
    int CategoryId,
    int? SupplierId,
    int DayOfMonth);
