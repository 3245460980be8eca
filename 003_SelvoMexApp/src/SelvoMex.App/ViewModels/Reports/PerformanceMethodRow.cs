/*
 * Holds one settings section entry for display: its label, icon and backing view model.
 */
namespace SelvoMex.App.ViewModels.Settings;

using Wpf.Ui.Controls;

public sealed record SettingsSectionRow(
    string Label,
    SymbolRegular Icon,
    object ViewModel);
