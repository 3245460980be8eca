using System.Windows;
using System.Windows.Media;
using SelvoMex.App.Models;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services;

/// <summary>
/// Applique le thème clair ou sombre à toute l'application : un dictionnaire de pinceaux, construit
/// ici, remplace le précédent parmi les dictionnaires fusionnés de l'application. Il redéfinit les
/// couleurs système que les contrôles WPF lisent (fenêtre, contrôle, texte, sélection) et publie
/// les clés <c>Theme.*</c> que les vues lient en <c>DynamicResource</c>. Le choix est enregistré
/// dans les préférences locales.
/// </summary>
public sealed partial class ThemeService
{
    private readonly UiSettingsStore _settings;
    private readonly ILogger<ThemeService> _logger;
    private ResourceDictionary? _applied;

    public ThemeService(UiSettingsStore settings, ILogger<ThemeService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>Thème actuellement appliqué.</summary>
    public Theme CurrentTheme { get; private set; } = UiSettings.Default.Theme;

    /// <summary>Levé après chaque changement de thème demandé par l'utilisateur.</summary>
    public event EventHandler<Theme>? ThemeChanged;

    /// <summary>Applique le thème enregistré, sans notification.</summary>
    public void Initialize()
    {
        Apply(_settings.Load().Theme);
    }

    /// <summary>Change de thème, l'enregistre et le notifie.</summary>
    public void SetTheme(Theme theme)
    {
        if (theme == CurrentTheme && _applied is not null)
        {
            return;
        }

        Apply(theme);
        _settings.Save(_settings.Load() with { Theme = theme });
        ThemeChanged?.Invoke(this, CurrentTheme);
    }

    private void Apply(Theme theme)
    {
        CurrentTheme = Enum.IsDefined(theme) ? theme : UiSettings.Default.Theme;
        if (Application.Current is not { } application)
        {
            return;
        }

        var palette = BuildPalette(CurrentTheme);
        var dictionaries = application.Resources.MergedDictionaries;
        var index = _applied is null ? -1 : dictionaries.IndexOf(_applied);
        if (index < 0)
        {
            dictionaries.Add(palette);
        }
        else
        {
            dictionaries[index] = palette;
        }

        _applied = palette;
        LogThemeApplied(CurrentTheme);
    }

    private static ResourceDictionary BuildPalette(Theme theme)
    {
        var dark = theme == Theme.Dark;
        var background = dark ? Color.FromRgb(0x1E, 0x1E, 0x24) : Color.FromRgb(0xFA, 0xFA, 0xFB);
        var surface = dark ? Color.FromRgb(0x2A, 0x2A, 0x32) : Colors.White;
        var border = dark ? Color.FromRgb(0x3F, 0x3F, 0x4A) : Color.FromRgb(0xE2, 0xE8, 0xF0);
        var text = dark ? Color.FromRgb(0xF1, 0xF5, 0xF9) : Color.FromRgb(0x1E, 0x29, 0x3B);
        var secondaryText = dark ? Color.FromRgb(0xA1, 0xA1, 0xAA) : Color.FromRgb(0x47, 0x55, 0x69);
        var accent = Color.FromRgb(0x0D, 0x94, 0x88);
        var danger = Color.FromRgb(0xDC, 0x26, 0x26);

        var palette = new ResourceDictionary();
        Add(palette, SystemColors.WindowBrushKey, surface);
        Add(palette, SystemColors.WindowTextBrushKey, text);
        Add(palette, SystemColors.ControlBrushKey, background);
        Add(palette, SystemColors.ControlTextBrushKey, text);
        Add(palette, SystemColors.ControlLightBrushKey, border);
        Add(palette, SystemColors.GrayTextBrushKey, secondaryText);
        Add(palette, SystemColors.HighlightBrushKey, accent);
        Add(palette, SystemColors.HighlightTextBrushKey, Colors.White);
        Add(palette, "Theme.Background", background);
        Add(palette, "Theme.Surface", surface);
        Add(palette, "Theme.Border", border);
        Add(palette, "Theme.Text", text);
        Add(palette, "Theme.TextSecondary", secondaryText);
        Add(palette, "Theme.Accent", accent);
        Add(palette, "Theme.Danger", danger);
        return palette;
    }

    private static void Add(ResourceDictionary palette, object key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        palette[key] = brush;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Theme applique : {Theme}")]
    private partial void LogThemeApplied(Theme theme);
}
