using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Licensing;

/// <summary>
/// Période d'essai d'une installation neuve (DEC-04). Son début est tenu par deux témoins : un
/// fichier par machine sous le répertoire d'ancrage (qui survit à une base neuve) et un réglage en
/// base (qui survit à la perte du fichier). Le plus ancien fait foi ; le premier appel pose les deux.
/// </summary>
public sealed partial class TrialService
{
    /// <summary>Durée de la période d'essai.</summary>
    public static readonly TimeSpan TrialLength = TimeSpan.FromDays(30);

    /// <summary>Clé du réglage témoin du début de l'essai (UTC, format aller-retour).</summary>
    public const string StartedAtSettingKey = "Trial.StartedAtUtc";

    private const string AnchorFilePrefix = "selvomex-trial-";
    private const string AnchorFileExtension = ".anchor";
    private const int AnchorFingerprintLength = 16;
    private const string DateFormat = "O";

    private readonly SelvoMexDbContext _db;
    private readonly IMachineFingerprintProvider _fingerprints;
    private readonly IClock _clock;
    private readonly string _anchorDirectory;
    private readonly ILogger<TrialService> _logger;

    public TrialService(
        SelvoMexDbContext db,
        IMachineFingerprintProvider fingerprints,
        IClock clock,
        string anchorDirectory,
        ILogger<TrialService> logger)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(fingerprints);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentException.ThrowIfNullOrWhiteSpace(anchorDirectory);
        ArgumentNullException.ThrowIfNull(logger);

        _db = db;
        _fingerprints = fingerprints;
        _clock = clock;
        _anchorDirectory = anchorDirectory;
        _logger = logger;
    }

    /// <summary>
    /// Début (UTC) de la période d'essai : le plus ancien des deux témoins, ou maintenant si aucun
    /// n'existe encore. Un témoin absent ou plus récent est (ré)écrit avec ce début.
    /// </summary>
    public async Task<DateTime> GetStartedAtUtcAsync(CancellationToken cancellationToken = default)
    {
        var anchorPath = Path.Combine(_anchorDirectory, AnchorFileName());
        var fromFile = ReadAnchorFile(anchorPath);
        var stored = await _db.Settings
            .AsNoTracking()
            .Where(s => s.Key == StartedAtSettingKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);
        var fromDatabase = ParseDate(stored);

        var startedAt = Min(fromFile, fromDatabase) ?? DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);

        if (fromFile != startedAt)
        {
            WriteAnchorFile(anchorPath, startedAt);
        }

        if (fromDatabase != startedAt)
        {
            // Le plus ancien gagne, même face à un autre poste qui poserait le témoin au même instant.
            var value = Format(startedAt);
            var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            await _db.Database.ExecuteSqlAsync(
                $"""
                INSERT INTO "Setting" ("Key", "Value", "UpdatedAtUtc") VALUES ({StartedAtSettingKey}, {value}, {now})
                ON CONFLICT ("Key") DO UPDATE SET "Value" = EXCLUDED."Value", "UpdatedAtUtc" = EXCLUDED."UpdatedAtUtc"
                WHERE "Setting"."Value" COLLATE "C" > EXCLUDED."Value" COLLATE "C"
                """,
                cancellationToken);
            LogTrialAnchored(startedAt);
        }

        return startedAt;
    }

    /// <summary>Fichier témoin propre à cette machine (préfixe de son empreinte).</summary>
    private string AnchorFileName()
    {
        var fingerprint = _fingerprints.GetFingerprint();
        var suffix = fingerprint.Length > AnchorFingerprintLength ? fingerprint[..AnchorFingerprintLength] : fingerprint;
        return AnchorFilePrefix + (suffix.Length == 0 ? "machine" : suffix.ToLowerInvariant()) + AnchorFileExtension;
    }

    private DateTime? ReadAnchorFile(string path)
    {
        try
        {
            return File.Exists(path) ? ParseDate(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogAnchorUnavailable(ex, path);
            return null;
        }
    }

    private void WriteAnchorFile(string path, DateTime startedAt)
    {
        try
        {
            Directory.CreateDirectory(_anchorDirectory);
            File.WriteAllText(path, Format(startedAt));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogAnchorUnavailable(ex, path);
        }
    }

    private static DateTime? Min(DateTime? left, DateTime? right) =>
        left is null ? right : right is null ? left : (left < right ? left : right);

    private static string Format(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString(DateFormat, CultureInfo.InvariantCulture);

    private static DateTime? ParseDate(string? text) =>
        DateTime.TryParseExact(text?.Trim(), DateFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var value)
            ? value.ToUniversalTime()
            : null;

    [LoggerMessage(6750, LogLevel.Information, "Periode d'essai ancree : debut {StartedAtUtc:O}")]
    private partial void LogTrialAnchored(DateTime startedAtUtc);

    [LoggerMessage(6751, LogLevel.Warning, "Temoin d'essai illisible ou non inscriptible : {Path}")]
    private partial void LogAnchorUnavailable(Exception exception, string path);
}
