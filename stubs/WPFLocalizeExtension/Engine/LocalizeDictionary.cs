// Stand-in for WPFLocalizeExtension (not served by the package registry), written from the
// App's caller (LocalizationService.Apply): the shared dictionary's culture, which it also
// gives to the calling thread when SetCurrentThreadCulture is set, and announces through
// PropertyChanged so that bound texts refresh.
using System.ComponentModel;
using System.Globalization;

namespace WPFLocalizeExtension.Engine;

/// <summary>Culture partagée des textes localisés de l'interface.</summary>
public sealed class LocalizeDictionary : INotifyPropertyChanged
{
    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    private LocalizeDictionary()
    {
    }

    /// <summary>Instance unique du processus.</summary>
    public static LocalizeDictionary Instance { get; } = new();

    /// <summary>Quand vrai, fixer <see cref="Culture"/> fixe aussi la culture du fil appelant.</summary>
    public bool SetCurrentThreadCulture { get; set; }

    /// <summary>Culture des textes ; la changer notifie les liaisons.</summary>
    public CultureInfo Culture
    {
        get => _culture;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            if (SetCurrentThreadCulture)
            {
                Thread.CurrentThread.CurrentCulture = value;
                Thread.CurrentThread.CurrentUICulture = value;
            }
            if (Equals(_culture, value))
            {
                return;
            }
            _culture = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
        }
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;
}
