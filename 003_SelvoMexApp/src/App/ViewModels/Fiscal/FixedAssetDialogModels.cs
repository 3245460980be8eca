using System.Globalization;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Ligne du registre des immobilisations (X-lite M15-26).</summary>
public sealed record FixedAssetRow(int Id, string Label, string AcquisitionText, string ValueText,
    string DurationText, string DotationText, string NetBookText, string DisposalText,
    bool IsDisposed, bool CanEdit, FixedAssetDto Dto);

/// <summary>Formatage des dates fiscales : ISO proscrit à l'écran.</summary>
internal static class FiscalText
{
    internal static string FormatDate(DateOnly value) =>
        value.ToString("dd'/'MM'/'yyyy", CultureInfo.InvariantCulture);
}
