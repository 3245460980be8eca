/*
 * Converts a PayslipDto into one display row. The five money fields become text through
 * MoneyFormat.FromCentimes. LocalizationService supplies the status label and an optional notice.
 * The row holds only flags and text, not the DTO.
 */
using SelvoMex.App.Services;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>List-ready DZD projection of one payslip.</summary>
public sealed record PayslipRow(
    int Id,
    int EmployeeId,
    string EmployeeName,
    string GrossText,
    string CnasEmployeeText,
    string CnasEmployerText,
    string IrgWithheldText,
    string NetPayText,
    string StatusText,
    bool IsValidated,
    string FallbackNotice)
{
    /// <summary>Projects a <see cref="PayslipDto"/>; <paramref name="localization"/> resolves the enum label.</summary>
    public static PayslipRow From(PayslipDto dto, LocalizationService localization)
    {
        // Both arguments are checked up front because either one is needed for the labels.
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);

        // The status label key is the prefix plus the enum name, so Validated looks up
        // "Fiscal_PayslipStatus_Validated". FallbackNotice is empty text unless UsedFallbackScale
        // is set.
        return new(
            dto.Id,
            dto.EmployeeId,
            dto.EmployeeName,
            MoneyFormat.FromCentimes(dto.GrossCts),
            MoneyFormat.FromCentimes(dto.CnasEmployeeCts),
            MoneyFormat.FromCentimes(dto.CnasEmployerCts),
            MoneyFormat.FromCentimes(dto.IrgWithheldCts),
            MoneyFormat.FromCentimes(dto.NetPayCts),
            localization.GetString("Fiscal_PayslipStatus_" + dto.Status),
            dto.Status == PayslipStatus.Validated,
            dto.UsedFallbackScale ? localization.GetString("Fiscal_Payroll_FallbackScale") : string.Empty);
    }
}
