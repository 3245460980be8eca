/*
 * Wraps an expense category as a bindable option whose display text comes either from localized
 * formatting of a live category or from a fixed label for a retired one. LabelText raises change
 * notifications, and calling ApplyLabels again recomputes it from the given localization service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses;
public sealed partial class ExpenseCategoryOption : ObservableObject
{
    /// <summary>Null for a retired category whose label is kept only for display.</summary>
    private readonly ExpenseCategoryDto? _category;
    private readonly string _retiredLabel;

    [ObservableProperty]
    private string labelText = string.Empty;

    private ExpenseCategoryOption(int id, ExpenseCategoryDto? category, string retiredLabel)
    {
        Id = id;
        _category = category;
        _retiredLabel = retiredLabel;
    }

    public int Id { get; }
    /// <summary>
    /// Retired options have no category, so they report false.
    /// </summary>
    public bool IsDeductibleByDefault => _category?.IsDeductibleByDefault ?? false;

    public static ExpenseCategoryOption From(SelvoMex.App.Services.LocalizationService localization, ExpenseCategoryDto category)
    {
        ArgumentNullException.ThrowIfNull(category);
        var option = new ExpenseCategoryOption(category.Id, category, category.LabelFr);
        option.ApplyLabels(localization);
        return option;
    }

    /// <summary>
    /// LabelText is set here without a localization service. A later ApplyLabels call gives back
    /// the same label, because _category is null.
    /// </summary>
    public static ExpenseCategoryOption Retired(int categoryId, string label) => new(categoryId, category: null, label)
    {
        LabelText = label
    };

    public void ApplyLabels(SelvoMex.App.Services.LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        LabelText = _category is { } category
            ? ExpenseText.FormatCategory(localization, category)
            : _retiredLabel;
    }
}
