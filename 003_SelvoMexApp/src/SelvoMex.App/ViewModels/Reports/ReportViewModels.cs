using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using SelvoMex.Printing.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Libellés, dates, montants et messages d'erreur communs aux écrans de
/// rapports.
/// </summary>
internal static class ReportText
{
    /// <summary>
    /// Fallback resource key used when an API error carries no code of its own.
    /// </summary>
    private const string SystemErrorKey = "ERR_SYS_01";

    /// <summary>
    /// Format de date fixe, indépendant de la culture.
    /// </summary>
    private const string DateFormat = "dd/MM/yyyy";

    /// <summary>
    /// Titre du rapport, à l'écran et sur le document imprimé.
    /// </summary>
    internal static string Title(LocalizationService localization, ReportCode code)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // The key is built from the enum member name, so renaming a ReportCode member requires
        // renaming its resource keys as well.
        return localization.GetString($"Reports_{code}_Title");
    }

    internal static string Description(LocalizationService localization, ReportCode code)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetString($"Reports_{code}_Description");
    }

    internal static string Section(LocalizationService localization, ReportSection section)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetString($"Reports_Section_{section}");
    }

    internal static string Preset(LocalizationService localization, ReportPeriodPreset preset)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetString($"Reports_Preset_{preset}");
    }

    /// <summary>
    /// Libellé de la période rapportée.
    /// </summary>
    internal static string PeriodLabel(LocalizationService localization, DateOnly from, DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetFormattedString("Reports_PeriodRange", Date(from), Date(to));
    }

    /// <summary>
    /// Date d'arrêté des rapports instantanés.
    /// </summary>
    internal static string SnapshotLabel(LocalizationService localization, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetFormattedString("Reports_SnapshotAt", Date(today));
    }

    internal static string Date(DateOnly value)
        => value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Montant formaté à partir de centimes, identique à l'écran, à
    /// l'impression et dans <see cref="ReportWorkbookWriter"/>.
    /// </summary>
    internal static string Money(long centimes) => MoneyFormat.FromCentimes(centimes);

    /// <summary>
    /// Valeur numérique (en DH) d'un montant en centimes, pour les graphiques.
    /// </summary>
    internal static decimal MoneyValue(long centimes) => centimes / 100m;

    /// <summary>
    /// Libellé bilingue d'une entité de référence : le libellé arabe est
    /// affiché uniquement pour une session en arabe, sinon le libellé
    /// français tient lieu de repli.
    /// </summary>
    internal static string ReferenceLabel(string frenchLabel, string? arabicLabel, Language language)
        => language == Language.Ar && !string.IsNullOrWhiteSpace(arabicLabel)
            ? arabicLabel
            : frenchLabel;

    /// <summary>
    /// Code d'erreur affiché = message localisé sous la clé correspondante
    /// (jamais de code brut). Code manquant : message générique du système
    /// indisponible.
    /// </summary>
    internal static string ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(exception);

        // A null or empty code falls back to the generic key, so the user always gets a localized
        // message.
        var key = string.IsNullOrEmpty(exception.ErrorCode)
            ? SystemErrorKey
            : exception.ErrorCode;
        return localization.GetErrorMessage(key);
    }

    /// <summary>
    /// Variante pour un code d'erreur local au format tiret, converti en
    /// underscore pour former la clé de ressource.
    /// </summary>
    internal static string ResolveLocalError(LocalizationService localization, string errorCode)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentException.ThrowIfNullOrEmpty(errorCode);
        // Only hyphens are replaced: "ERR-M14-03" becomes the resource key "ERR_M14_03".
        return localization.GetErrorMessage(errorCode.Replace('-', '_'));
    }
}
