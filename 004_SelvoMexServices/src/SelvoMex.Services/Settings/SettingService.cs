/*
 * Reads and writes the cabinet's settings, which are stored as key/value rows, together with a
 * logo image file kept on disk. It returns DTOs, or results carrying a status and an error code.
 * Each save method validates first and stages its values through SetAsync, which creates or
 * updates a tracked Setting row. It then adds an audit row through Audit and commits everything
 * with a single SaveChangesAsync. Identity reads also load the fiscal profile in effect today. The
 * logo is checked with ImageSharp format detection, replaces any earlier logo file, and its path
 * is stored under a setting key.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Reminders;
using SixLabors.ImageSharp;

namespace SelvoMex.Services.Settings;

/// <summary>
/// Réglages du cabinet (M18) : identité affichée sur chaque en-tête de document, logo,
/// registres de numérotation et délai par défaut des rappels. Les valeurs vivent dans la
/// table <c>Setting</c> (clé → valeur) ; le logo, sous <see cref="SettingsOptions.StorageDirectory"/>.
/// </summary>
public sealed class SettingService(SelvoMexDbContext db, IClock clock, SettingsOptions options) : ISettingService
{
    /// <summary>
    /// Every identity key, the logo path included, starts with "Cabinet.", so
    /// GetCabinetIdentityAsync loads them all in one prefix query. A new identity key must keep
    /// this prefix to be read back.
    /// </summary>
    private const string NameFrKey = "Cabinet.NameFr";
    private const string NameArKey = "Cabinet.NameAr";
    private const string PractitionerLineFrKey = "Cabinet.PractitionerLineFr";
    private const string PractitionerLineArKey = "Cabinet.PractitionerLineAr";
    private const string AddressFrKey = "Cabinet.AddressFr";
    private const string AddressArKey = "Cabinet.AddressAr";
    private const string PhoneKey = "Cabinet.Phone";
    private const string Phone2Key = "Cabinet.Phone2";
    private const string EmailKey = "Cabinet.Email";
    private const string LogoPathKey = "Cabinet.LogoPath";
    /// <summary>
    /// This key lacks the "Cabinet." prefix, so identity reads never load it. Only the reminder
    /// methods touch it.
    /// </summary>
    private const string ReminderLeadDaysKey = "Reminders.DefaultLeadDays";
    /// <summary>
    /// Used when the reminder row is missing or its text does not parse as an integer.
    /// </summary>
    private const int DefaultReminderLeadDays = 7;
    /// <summary>
    /// The logo lives at StorageDirectory/Logo/cabinet-logo.&lt;extension&gt;. The fixed base name
    /// lets a new upload find and delete earlier logos whatever their extension.
    /// </summary>
    private const string LogoFolder = "Logo";
    private const string LogoFileName = "cabinet-logo";

    /// <inheritdoc />
    public async Task<CabinetIdentityDto> GetCabinetIdentityAsync(CancellationToken cancellationToken = default)
    {
        // One query loads every Cabinet.* row into a key-to-value dictionary, which each field
        // then reads from memory.
        var values = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith("Cabinet."))
            .ToDictionaryAsync(s => s.Key, s => s.Value, cancellationToken);
        // A key with no row reads as an empty string, so an unconfigured cabinet gives an identity
        // of empty fields, never nulls.
        string Get(string key) => values.TryGetValue(key, out var value) ? value : string.Empty;

        // Takes the profile with the latest EffectiveFrom that is not after today. A profile dated
        // in the future is ignored until its date arrives, and the most recent past profile is
        // used instead.
        var today = clock.Today;
        var profile = await db.FiscalProfiles.AsNoTracking()
            .Where(p => p.EffectiveFrom <= today)
            .OrderByDescending(p => p.EffectiveFrom)
            .FirstOrDefaultAsync(cancellationToken);

        // The completeness flag is true only when both the French and the Arabic names are
        // non-empty. With no fiscal profile, NIF, NIS and tax article come back as empty strings.
        return new CabinetIdentityDto(
            Get(NameFrKey), Get(NameArKey),
            Get(PractitionerLineFrKey), Get(PractitionerLineArKey),
            Get(AddressFrKey), Get(AddressArKey),
            Get(PhoneKey), Get(Phone2Key), Get(EmailKey),
            Get(LogoPathKey),
            Get(NameFrKey).Length > 0 && Get(NameArKey).Length > 0,
            new CabinetFiscalIdentityDto(profile?.Nif ?? string.Empty, profile?.Nis ?? string.Empty, profile?.TaxArticle ?? string.Empty));
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult<CabinetIdentityDto>> SaveCabinetIdentityAsync(
        SaveCabinetIdentityRequest request, SettingActionContext context, CancellationToken cancellationToken = default)
    {
        // Validation runs before any write: a missing French or Arabic name returns Invalid with
        // the offending key, and nothing is staged or saved.
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.NameFr))
        {
            return new(SettingOperationStatus.Invalid, ErrorCode: SettingErrorCodes.CabinetNameFrRequired, SettingKey: NameFrKey);
        }

        if (string.IsNullOrWhiteSpace(request.NameAr))
        {
            return new(SettingOperationStatus.Invalid, ErrorCode: SettingErrorCodes.CabinetNameArRequired, SettingKey: NameArKey);
        }

        // SetAsync only stages changes. Nothing is persisted until the SaveChangesAsync below, so
        // all nine values and the audit row commit together. Null optional fields are stored as
        // empty strings.
        await SetAsync(NameFrKey, request.NameFr, cancellationToken);
        await SetAsync(NameArKey, request.NameAr, cancellationToken);
        await SetAsync(PractitionerLineFrKey, request.PractitionerLineFr, cancellationToken);
        await SetAsync(PractitionerLineArKey, request.PractitionerLineAr, cancellationToken);
        await SetAsync(AddressFrKey, request.AddressFr, cancellationToken);
        await SetAsync(AddressArKey, request.AddressAr, cancellationToken);
        await SetAsync(PhoneKey, request.Phone, cancellationToken);
        await SetAsync(Phone2Key, request.Phone2, cancellationToken);
        await SetAsync(EmailKey, request.Email, cancellationToken);
        Audit("Cabinet", "CabinetIdentitySaved", context);
        await db.SaveChangesAsync(cancellationToken);

        // The result is re-read rather than built from the request, so it shows the trimmed stored
        // values and today's fiscal profile.
        return new(SettingOperationStatus.Success, await GetCabinetIdentityAsync(cancellationToken));
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult<CabinetLogoDto>> SaveCabinetLogoAsync(
        Stream content, SettingActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The upload is copied into memory because both format detection and the file write need
        // the bytes. The position is reset so detection reads from the start.
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, cancellationToken);
        buffer.Position = 0;

        // An empty stream, and bytes that ImageSharp does not recognise as an image, both give a
        // null format and return Invalid before any file or row is touched.
        var format = buffer.Length == 0 ? null : Image.DetectFormat(buffer);
        if (format is null)
        {
            return new(SettingOperationStatus.Invalid, ErrorCode: SettingErrorCodes.CabinetLogoInvalid, SettingKey: LogoPathKey);
        }

        // Every earlier file matching cabinet-logo.* is deleted first, so replacing a PNG logo
        // with a JPEG does not leave both on disk.
        var folder = Path.Combine(options.StorageDirectory, LogoFolder);
        Directory.CreateDirectory(folder);
        foreach (var previous in Directory.EnumerateFiles(folder, LogoFileName + ".*"))
        {
            File.Delete(previous);
        }

        // The extension comes from the first one the detected format lists.
        var path = Path.Combine(folder, LogoFileName + "." + format.FileExtensions.First());
        await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
        // The full file path is what gets stored, and it is what RemoveCabinetLogoAsync and
        // OpenCabinetLogoAsync later read back.
        await SetAsync(LogoPathKey, path, cancellationToken);
        Audit("Cabinet", "CabinetLogoSaved", context);
        await db.SaveChangesAsync(cancellationToken);

        return new(SettingOperationStatus.Success, new CabinetLogoDto(path));
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult<CabinetIdentityDto>> RemoveCabinetLogoAsync(
        SettingActionContext context, CancellationToken cancellationToken = default)
    {
        // The query is tracked because the row is removed below.
        var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == LogoPathKey, cancellationToken);
        if (setting is not null)
        {
            // An empty path skips the disk check, and a file already gone is tolerated. The
            // setting row is removed either way.
            if (setting.Value.Length > 0 && File.Exists(setting.Value))
            {
                File.Delete(setting.Value);
            }

            // When there is no logo row, nothing is deleted or audited, yet the call still reports
            // Success.
            db.Settings.Remove(setting);
            Audit("Cabinet", "CabinetLogoRemoved", context);
            await db.SaveChangesAsync(cancellationToken);
        }

        return new(SettingOperationStatus.Success, await GetCabinetIdentityAsync(cancellationToken));
    }

    /// <inheritdoc />
    public async Task<CabinetLogoFile?> OpenCabinetLogoAsync(CancellationToken cancellationToken = default)
    {
        var path = await db.Settings.AsNoTracking()
            .Where(s => s.Key == LogoPathKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // Returns null when there is no row, the path is empty, or the file no longer exists.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        // The MIME type comes from the detected format. If the bytes are not recognised, the
        // generic binary type is used.
        var format = Image.DetectFormat(bytes);
        return new CabinetLogoFile(bytes, format?.DefaultMimeType ?? "application/octet-stream");
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SequenceDto>> GetSequencesAsync(CancellationToken cancellationToken = default) =>
        await db.Sequences.AsNoTracking()
            .OrderBy(s => s.Code).ThenBy(s => s.Year)
            .Select(s => new SequenceDto(s.Code, s.Year, s.NextNumber, s.Year == 0))
            .ToListAsync(cancellationToken);

    /// <inheritdoc />
    public async Task<ReminderSettingsDto> GetReminderSettingsAsync(CancellationToken cancellationToken = default)
    {
        var value = await db.Settings.AsNoTracking()
            .Where(s => s.Key == ReminderLeadDaysKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing row gives a null value, TryParse fails, and the result falls back to 7.
        // Parsing uses the invariant culture to match the format written at save time.
        return new ReminderSettingsDto(
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days) ? days : DefaultReminderLeadDays);
    }

    /// <inheritdoc />
    public async Task<SettingOperationResult<ReminderSettingsDto>> SaveReminderSettingsAsync(
        SaveReminderSettingsRequest request, SettingActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The accepted range is decided by ReminderRules. Out of range, Invalid is returned and
        // nothing is staged.
        if (ReminderRules.IsLeadDaysInvalid(request.DefaultLeadDays))
        {
            return new(SettingOperationStatus.Invalid, ErrorCode: SettingErrorCodes.ReminderLeadDaysOutOfRange, SettingKey: ReminderLeadDaysKey);
        }

        await SetAsync(ReminderLeadDaysKey, request.DefaultLeadDays.ToString(CultureInfo.InvariantCulture), cancellationToken);
        Audit("Setting", "ReminderSettingsSaved", context);
        await db.SaveChangesAsync(cancellationToken);
        // The result echoes the request value, which is the value just stored.
        return new(SettingOperationStatus.Success, new ReminderSettingsDto(request.DefaultLeadDays));
    }

    /// <summary>
    /// Stages an upsert. The lookup queries the database, so a row added earlier in the same unit
    /// of work is not found; each save method sets each key only once before saving. The value is
    /// trimmed, null becomes empty, and UpdatedAtUtc is stamped even when the value is unchanged.
    /// </summary>
    private async Task SetAsync(string key, string? value, CancellationToken cancellationToken)
    {
        var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
        if (setting is null)
        {
            setting = new Setting { Key = key };
            db.Settings.Add(setting);
        }

        setting.Value = value?.Trim() ?? string.Empty;
        setting.UpdatedAtUtc = clock.UtcNow;
    }

    /// <summary>
    /// Only adds the AuditLog entity. The caller's SaveChangesAsync persists it together with the
    /// settings. EntityId is empty because these actions concern the cabinet as a whole, not one
    /// record.
    /// </summary>
    private void Audit(string entityType, string action, SettingActionContext context) =>
        db.AuditLogs.Add(new AuditLog
        {
            EntityType = entityType,
            EntityId = string.Empty,
            Action = action,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = clock.UtcNow,
        });
}
