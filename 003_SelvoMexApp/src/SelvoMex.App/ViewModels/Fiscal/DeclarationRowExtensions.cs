using SelvoMex.App.Services;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using System;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Ligne déclaration pour le registre des déclarations.
/// </summary>
public sealed record FiscalDashboardDeclarationRow(string TypeText, string PeriodKey, string StatusText, string TotalText)
{
    /// <summary>
    /// Construit la ligne à partir d'une déclaration : le type et le statut sont
    /// traduits via des clés de libellé construites par concaténation, le total
    /// est formaté depuis les centimes.
    /// </summary>
    public static FiscalDashboardDeclarationRow From(DeclarationRowDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);

        // The key is built from the enum member's name, so renaming a DeclarationType or
        // DeclarationStatus member also requires renaming its resource entry.
        var typeText = localization.GetString($"Fiscal_DeclarationType_{dto.Type}");
        var statusText = localization.GetString($"Fiscal_DeclarationStatus_{dto.Status}");
        return new FiscalDashboardDeclarationRow(
            typeText,
            dto.PeriodKey,
            statusText,
            MoneyFormat.FromCentimes(dto.TotalCts));
    }
}
