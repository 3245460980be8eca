/*
 * Exposes the current language and theme as paired booleans for a settings screen and lets
 * commands switch either one. Both commands, and any incoming language-change message, end in
 * Refresh, which reads the services' current values back into the properties instead of reusing
 * the requested value. The French and light-theme flags are derived complements, notified through
 * the generated change hooks.
 */
namespace SelvoMex.App.ViewModels.Settings;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Enums;

/// <summary>
/// Language + theme picker. Re-reads the current state whenever a
/// LanguageChangedMessage arrives.
/// </summary>
public sealed partial class AppearanceViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly LocalizationService _localization;
    private readonly ThemeService _theme;
    /// <summary>
    /// True only while Refresh runs; a nested Refresh call during that time returns at once.
    /// </summary>
    private bool _applying;

    [ObservableProperty] public partial bool IsArabic { get; set; }
    public bool IsFrench => !IsArabic;

    [ObservableProperty] public partial bool IsDarkTheme { get; set; }
    public bool IsLightTheme => !IsDarkTheme;

    public AppearanceViewModel(
        LocalizationService localization,
        ThemeService theme,
        IMessenger messenger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        _localization = localization;
        _theme = theme;
        messenger.Register<LanguageChangedMessage>(this);
        Refresh();
    }

    /// <summary>
    /// IsFrench has no storage, so its change must be raised by hand whenever IsArabic changes.
    /// </summary>
    partial void OnIsArabicChanged(bool value) => OnPropertyChanged(nameof(IsFrench));

    partial void OnIsDarkThemeChanged(bool value) => OnPropertyChanged(nameof(IsLightTheme));

    [RelayCommand]
    private void SetLanguage(string languageTag)
    {
        // Any tag other than "ar" in any case, null included, selects French; "AR" gives Arabic,
        // "en" gives French.
        var requested = string.Equals(languageTag, "ar", StringComparison.OrdinalIgnoreCase)
            ? Language.Ar
            : Language.Fr;
        _localization.SetLanguage(requested);
        Refresh();
    }

    [RelayCommand]
    private void SetTheme(string themeTag)
    {
        // Likewise, only "dark" in any case selects Dark; every other tag selects Light.
        var requested = string.Equals(themeTag, "dark", StringComparison.OrdinalIgnoreCase)
            ? Theme.Dark
            : Theme.Light;
        _theme.SetTheme(requested);
        Refresh();
    }

    public void Receive(LanguageChangedMessage message) => Refresh();

    private void Refresh()
    {
        if (_applying) return;
        _applying = true;
        try
        {
            IsArabic = _localization.CurrentLanguage == Language.Ar;
            IsDarkTheme = _theme.CurrentTheme == Theme.Dark;
        }
        finally { _applying = false; }
    }
}
