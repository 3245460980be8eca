/*
 * Wraps one expense category record as a bindable row. The record is held read-only and exposed
 * through pass-through properties, while the two localized display strings are observable and
 * computed by ApplyLabels. Rows are built only through From, whose private constructor fills the
 * labels once. ApplyLabels can be called again to recompute them from whatever localization is
 * passed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses;

public sealed partial class ExpenseCategoryRow : ObservableObject
{
    private readonly ExpenseCategoryDto _dto;

    [ObservableProperty]
    private string systemText = string.Empty;

    [ObservableProperty]
    private string actionText = string.Empty;

    private ExpenseCategoryRow(LocalizationService localization, ExpenseCategoryDto dto)
    {
        _dto = dto;
        ApplyLabels(localization);
    }

    public int Id => _dto.Id;
    public string LabelFr => _dto.LabelFr;
    public string LabelAr => _dto.LabelAr;
    public bool IsDeductibleByDefault => _dto.IsDeductibleByDefault;
    public bool IsSystem => _dto.IsSystem;
    public bool IsActive => _dto.IsActive;
    public bool CanBeRenamed => !_dto.IsSystem;
    /// <summary>
    /// Activating is always allowed. Deactivating depends on the record's CanDeactivate flag, so
    /// IsActive=true with CanDeactivate=false gives false.
    /// </summary>
    public bool CanToggleActive => !_dto.IsActive || _dto.CanDeactivate;

    public static ExpenseCategoryRow From(LocalizationService localization, ExpenseCategoryDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new ExpenseCategoryRow(localization, dto);
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        SystemText = _dto.IsSystem ? localization.GetString("Expenses_Badge_System") : string.Empty;
        // The label names the opposite of the current state, so an active category shows the
        // deactivate text.
        ActionText = localization.GetString(_dto.IsActive ? "Expenses_Ref_Deactivate" : "Expenses_Ref_Activate");
    }
}
