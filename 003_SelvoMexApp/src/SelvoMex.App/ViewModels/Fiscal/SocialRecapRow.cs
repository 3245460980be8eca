/*
 * Converts one SocialRecapLineDto into a grid row of text fields. Money totals go through
 * MoneyFormat.FromCentimes, and the payslip count uses current-culture number formatting.
 */
using System.Globalization;

using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>List-ready DZD projection of one monthly-recap line.</summary>
public sealed record SocialRecapRow(
    string EmployeeName,
    string SocialSecurityNumber,
    bool HasNoSocialNumber,
    string PayslipCountText,
    string GrossText,
    string CnasEmployeeText,
    string CnasEmployerText,
    string IrgWithheldText)
{
    /// <summary>Projects a <see cref="SocialRecapLineDto"/> for the grid.</summary>
    public static SocialRecapRow From(SocialRecapLineDto dto)
    {
        // A null line throws immediately instead of producing a partial row.
        ArgumentNullException.ThrowIfNull(dto);

        // "N0" groups digits with no decimals, so a count of 1234 shows as "1,234" under en-US. A
        // null or whitespace social number sets HasNoSocialNumber.
        return new(
            dto.EmployeeName,
            dto.SocialSecurityNumber ?? string.Empty,
            string.IsNullOrWhiteSpace(dto.SocialSecurityNumber),
            dto.PayslipCount.ToString("N0", CultureInfo.CurrentCulture),
            MoneyFormat.FromCentimes(dto.GrossCts),
            MoneyFormat.FromCentimes(dto.CnasEmployeeCts),
            MoneyFormat.FromCentimes(dto.CnasEmployerCts),
            MoneyFormat.FromCentimes(dto.IrgWithheldCts));
    }
}
