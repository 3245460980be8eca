/*
 * Pairs an optional act category with its display label, plus a selection flag that raises change
 * notifications for bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>Filtre de catégorie d'actes sélectionnable, avec son libellé.</summary>
public sealed partial class CategoryFilter : ObservableObject
{
    public CategoryFilter(ActCategory? category, string label)
    {
        Category = category;
        Label = label;
    }

    public ActCategory? Category { get; }

    public string Label { get; }

    /// <summary>
    /// The toolkit generates IsSelected from this field; set it through that property so
    /// notifications fire.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
