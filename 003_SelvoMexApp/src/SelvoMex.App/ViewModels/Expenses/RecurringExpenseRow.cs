/*
 * Wraps one recurring expense record as a bindable row. Its fields are exposed unchanged, and six
 * observable display strings are computed by ApplyLabels. The category text comes from an
 * id-to-label map supplied by the caller and falls back to the label stored on the record. Rows
 * are built only through From. ApplyLabels can be called again with a new localization and map to
 * refresh every string.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses;

public sealed partial class RecurringExpenseRow : ObservableObject
{
    private readonly RecurringExpenseDto _dto;

    [ObservableProperty]
    private string amountText = string.Empty;

    [ObservableProperty]
    private string categoryText = string.Empty;

    [ObservableProperty]
    private string supplierText = string.Empty;

    [ObservableProperty]
    private string dayOfMonthText = string.Empty;

    [ObservableProperty]
    private string lastRunText = string.Empty;

    [ObservableProperty]
    private string actionText = string.Empty;

    private RecurringExpenseRow(LocalizationService localization, RecurringExpenseDto dto,
        IReadOnlyDictionary<int, string> categoryLabels)
    {
        _dto = dto;
        ApplyLabels(localization, categoryLabels);
    }

    public int Id => _dto.Id;
    public string Label => _dto.Label;
    public long AmountTtcCts => _dto.AmountTtcCts;
    public int CategoryId => _dto.CategoryId;
    public int? SupplierId => _dto.SupplierId;
    public string? SupplierName => _dto.SupplierName;
    public int DayOfMonth => _dto.DayOfMonth;
    public bool IsActive => _dto.IsActive;

    public static RecurringExpenseRow From(LocalizationService localization, RecurringExpenseDto dto,
        IReadOnlyDictionary<int, string> categoryLabels)
    {
        // Only the record is checked here. A null localization or map throws from ApplyLabels
        // during construction.
        ArgumentNullException.ThrowIfNull(dto);
        return new RecurringExpenseRow(localization, dto, categoryLabels);
    }

    public void ApplyLabels(LocalizationService localization, IReadOnlyDictionary<int, string> categoryLabels)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(categoryLabels);
        // The stored amount is in cents and is formatted by the shared payment helper.
        AmountText = ExpenseText.FormatAmountDa(localization, _dto.AmountTtcCts);
        SupplierText = ExpenseText.OrDash(localization, _dto.SupplierName);
        // The day of month goes through FormatCount, so it follows the current culture's number
        // formatting.
        DayOfMonthText = ExpenseText.FormatCount(_dto.DayOfMonth);
        // When the record has no last generated period, the localized no-value text is shown
        // instead.
        LastRunText = ExpenseText.OrDash(localization, _dto.LastGeneratedPeriod);
        ActionText = localization.GetString(_dto.IsActive ? "Expenses_Ref_Deactivate" : "Expenses_Ref_Activate");
        // The supplied map wins when it contains the category id. An id missing from the map falls
        // back to the label carried on the record.
        CategoryText = categoryLabels.TryGetValue(_dto.CategoryId, out string? label) ? label : _dto.CategoryLabel;
    }
}
