using System.Globalization;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Ligne du registre des immobilisations (X-lite M15-26).</summary>
public sealed record FixedAssetRow(int Id, string Label, string AcquisitionText, string ValueText,
    string DurationText, string DotationText, string NetBookText, string DisposalText,
    bool IsDisposed, bool CanEdit, FixedAssetDto Dto)
{
    /// <summary>
    /// Construit la ligne d'une immobilisation ; elle reste modifiable tant qu'aucune dotation n'a
    /// été passée et qu'elle n'est pas cédée.
    /// </summary>
    public static FixedAssetRow From(FixedAssetDto dto, Services.LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);
        // IsDisposed and the disposal text both derive from DisposalDate. CanEdit also needs
        // HasDotations to be false.
        return new FixedAssetRow(
            dto.Id,
            dto.Label,
            FiscalText.FormatDate(dto.AcquisitionDate),
            PaymentText.FormatAmountDa(localization, dto.AcquisitionValueCts),
            localization.GetFormattedString("Fiscal_Assets_Years", dto.DurationYears),
            PaymentText.FormatAmountDa(localization, dto.AnnualDotationCts),
            PaymentText.FormatAmountDa(localization, dto.NetBookValueCts),
            dto.DisposalDate is { } disposal ? FiscalText.FormatDate(disposal) : string.Empty,
            dto.DisposalDate is not null,
            !dto.HasDotations && dto.DisposalDate is null,
            dto);
    }
}

/// <summary>Formatage des dates fiscales : ISO proscrit à l'écran.</summary>
internal static class FiscalText
{
    /// <summary>
    /// The quoted slashes are literal, so the separator stays '/' and the day always comes first.
    /// </summary>
    internal static string FormatDate(DateOnly value) =>
        value.ToString("dd'/'MM'/'yyyy", CultureInfo.InvariantCulture);
}
