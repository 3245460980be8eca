using System.Globalization;
using System.Windows;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Ligne d'affichage d'un revenu constaté d'une période fiscale. Les lignes
/// verrouillées, automatiques et les extournes sont signalées.
/// </summary>
public sealed record FiscalRevenueRow(
    string DateText,
    string Label,
    string PatientName,
    string MethodLabel,
    string VatText,
    string AmountText,
    bool IsLocked,
    bool IsAutomatic,
    bool IsReversal)
{
    /// <summary>Construit la ligne depuis le DTO serveur, dans la langue courante.</summary>
    public static FiscalRevenueRow From(FiscalRevenueRowDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);

        // The date uses a fixed pattern and invariant culture, so it does not follow the UI
        // language. A VAT rate of 5.5 shows "5.5 %" and 20 shows "20 %". A missing rate shows as
        // empty.
        return new(
            dto.EntryDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            dto.Label,
            dto.PatientName ?? string.Empty,
            PaymentText.FormatMethod(localization, dto.Method),
            dto.VatRate is { } rate
                ? string.Create(CultureInfo.InvariantCulture, $"{rate:0.#} %")
                : string.Empty,
            MoneyFormat.FromCentimes(dto.AmountCts),
            dto.IsLocked,
            dto.IsAutomatic,
            dto.IsReversal);
    }
}

/// <summary>
/// Ligne d'affichage d'une dépense engagée d'une période fiscale.
/// La catégorie porte son libellé dans la langue courante avec le sens de flux
/// adapté.
/// </summary>
public sealed record FiscalExpenseRow(
    string DateText,
    string Label,
    string CategoryLabel,
    FlowDirection CategoryFlow,
    string SupplierName,
    string AmountText,
    string VatText,
    bool IsDeductible,
    bool IsLocked)
{
    /// <summary>
    /// Construit la ligne depuis le DTO serveur, avec le libellé de catégorie
    /// dans la langue courante.
    /// </summary>
    public static FiscalExpenseRow From(FiscalExpenseRowDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);

        // localization is not checked above because PickCategory rejects null before any use.
        var category = PickCategory(dto.CategoryLabelFr, dto.CategoryLabelAr, localization);
        // The flow direction is taken from the label actually chosen, so it always matches the
        // text shown. A deductible VAT of zero shows as an empty cell, not a zero amount.
        return new(
            dto.EntryDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            dto.Label,
            category,
            BidiText.ResolveFlowDirection(category),
            dto.SupplierName ?? string.Empty,
            MoneyFormat.FromCentimes(dto.AmountTtcCts),
            dto.VatDeductibleCts == 0
                ? string.Empty
                : MoneyFormat.FromCentimes(dto.VatDeductibleCts),
            dto.IsDeductible,
            dto.IsLocked);
    }

    /// <summary>
    /// Choisit le libellé de catégorie dans la langue courante ; repli sur le
    /// français quand la variante arabe manque.
    /// </summary>
    internal static string PickCategory(
        string labelFr,
        string? labelAr,
        LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // Arabic is used only when the current language is Arabic and the Arabic label is not
        // blank. A null, empty or whitespace Arabic label falls back to the French one.
        return localization.CurrentLanguage == SelvoMex.Domain.Enums.Language.Ar
               && !string.IsNullOrWhiteSpace(labelAr)
            ? labelAr
            : labelFr;
    }
}

/// <summary>
/// Ligne de total d'un agrégat fiscal (total revenus constatés, total dépenses
/// engagées). <paramref name="Label"/> porte la direction de flux de sa langue.
/// </summary>
public sealed record FiscalTotalRow(
    string Label,
    FlowDirection LabelFlow,
    string AmountText,
    string CountText);
