/*
 * Turns a fiscal declaration DTO into a display row. Type and status become localized labels
 * looked up by key, and the total is formatted from centimes. The three flags follow the
 * declaration's status.
 */
using System.Globalization;

using SelvoMex.App.Services;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Projection d'affichage d'une déclaration fiscale.</summary>
public sealed record DeclarationRow(
    int Id,
    string PeriodKey,
    string TypeText,
    string StatusText,
    string TotalText,
    string FiledText,
    string PaidText,
    bool CanFile,
    bool CanPay,
    bool IsPaid)
{
    /// <summary>Projette la carte fiscale d'une déclaration avec libellés localisés.</summary>
    public static DeclarationRow From(DeclarationRowDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);
        // The invariant culture keeps the fixed dd/MM/yyyy pattern from taking a locale's date
        // separator. A missing filed or paid date becomes an empty string.
        CultureInfo culture = CultureInfo.InvariantCulture;
        // The flags each compare the status with a different value, so at most one is true. A
        // Generated declaration can be filed, and a Filed one can be paid.
        return new DeclarationRow(
            dto.Id,
            dto.PeriodKey,
            localization.GetString($"Fiscal_DeclarationType_{dto.Type}"),
            localization.GetString($"Fiscal_DeclarationStatus_{dto.Status}"),
            MoneyFormat.FromCentimes(dto.TotalCts),
            dto.FiledDate?.ToString("dd/MM/yyyy", culture) ?? string.Empty,
            dto.PaidDate?.ToString("dd/MM/yyyy", culture) ?? string.Empty,
            dto.Status == DeclarationStatus.Generated,
            dto.Status == DeclarationStatus.Filed,
            dto.Status == DeclarationStatus.Paid);
    }
}
