/*
 * Declares the settings contract for the cabinet identity and logo, numbering sequences and
 * reminder settings. Reads return plain values with no wrapper. Each save or removal takes a
 * SettingActionContext and returns a SettingOperationResult carrying a SettingOperationStatus and,
 * on failure, one of the SettingErrorCodes.
 */
using SelvoMex.Domain.Contracts.Settings;

namespace SelvoMex.Services.Settings;

public interface ISettingService
{
    Task<CabinetIdentityDto> GetCabinetIdentityAsync(CancellationToken cancellationToken = default);

    Task<SettingOperationResult<CabinetIdentityDto>> SaveCabinetIdentityAsync(
        SaveCabinetIdentityRequest request,
        SettingActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The logo comes in as a raw Stream, and the result carries only a CabinetLogoDto.
    /// RemoveCabinetLogoAsync, by contrast, hands back the whole CabinetIdentityDto.
    /// </summary>
    Task<SettingOperationResult<CabinetLogoDto>> SaveCabinetLogoAsync(
        Stream content,
        SettingActionContext context,
        CancellationToken cancellationToken = default);

    Task<SettingOperationResult<CabinetIdentityDto>> RemoveCabinetLogoAsync(
        SettingActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable return lets this read report that no logo file is available without a result
    /// wrapper.
    /// </summary>
    Task<CabinetLogoFile?> OpenCabinetLogoAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SequenceDto>> GetSequencesAsync(
        CancellationToken cancellationToken = default);

    Task<ReminderSettingsDto> GetReminderSettingsAsync(CancellationToken cancellationToken = default);

    Task<SettingOperationResult<ReminderSettingsDto>> SaveReminderSettingsAsync(
        SaveReminderSettingsRequest request,
        SettingActionContext context,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Succeeded and ValidationError are aliases of Success and Invalid, and each pair is one value. A
/// check against either name matches both, and ToString on such a value may print either name.
/// </summary>
public enum SettingOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    Succeeded = Success,
    ValidationError = Invalid,
}

public static class SettingErrorCodes
{
    public const string CabinetNameFrRequired = "ERR-M18-01";
    public const string CabinetNameArRequired = "ERR-M18-02";
    public const string CabinetLogoInvalid = "ERR-M18-03";
    public const string ActCodeTaken = "ERR-M18-04";
    public const string ActPriceNegative = "ERR-M18-05";
    public const string ReminderLeadDaysOutOfRange = "ERR-M18-06";
    public const string LicenseInvalid = "ERR-M18-07";
    public const string LicenseMachineMismatch = "ERR-M18-08";
    public const string MedicationCsvInvalid = "ERR-M18-09";
    public const string ActInUse = "ERR-M18-10";
    public const string ServerUnreachable = "ERR-M18-11";
    public const string ReadOnlyLicense = "ERR-M18-12";
    public const string SettingValueInvalid = "ERR-M18-13";
}
