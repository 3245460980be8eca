using System.Text.Json;
using System.Text.Json.Serialization;
using SelvoMex.App.Models;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services;

/// <summary>
/// Lit et enregistre les préférences locales du poste (langue, thème, carillon, annonces,
/// imprimante par type de document) dans <c>%LOCALAPPDATA%\SelvoMex\ui-settings.json</c>.
/// Un fichier absent ou illisible donne <see cref="UiSettings.Default"/>.
/// </summary>
public sealed partial class UiSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly System.Threading.Lock _gate = new();
    private readonly string _filePath;
    private readonly ILogger<UiSettingsStore> _logger;
    private UiSettings? _current;

    public UiSettingsStore(ILogger<UiSettingsStore> logger)
    {
        _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelvoMex",
            "ui-settings.json");
        _logger = logger;
    }

    /// <summary>Préférences en vigueur (lues une fois, puis gardées en mémoire).</summary>
    public UiSettings Load()
    {
        using (_gate.EnterScope())
        {
            return _current ??= Read();
        }
    }

    /// <summary>Enregistre les préférences ; le fichier est remplacé d'un coup.</summary>
    public void Save(UiSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        using (_gate.EnterScope())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var staging = _filePath + ".part";
            File.WriteAllText(staging, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(staging, _filePath, overwrite: true);
            _current = settings;
        }
    }

    private UiSettings Read()
    {
        if (!File.Exists(_filePath))
        {
            return UiSettings.Default;
        }

        try
        {
            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(_filePath), JsonOptions) ?? UiSettings.Default;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            LogUnreadable(ex, _filePath);
            return UiSettings.Default;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Preferences locales illisibles ({Path}) : valeurs par defaut")]
    private partial void LogUnreadable(Exception exception, string path);
}
