using System.Globalization;
using System.Windows;

using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>
/// Mise en forme commune des textes SMS (ECR-04) de l'écran principal et de la fenêtre
/// de composition : statut en libellé métier, horodatage, numéro d'historique lisible et
/// résolution de l'erreur API en message utilisateur, sans jamais exposer l'erreur
/// technique. Les nombres insérés dans les libellés sont formatés en culture invariante.
/// Chaque libellé passe par une seule voie — <c>LocalizationService</c>.
/// </summary>
internal static class SmsText
{
    /// <summary>Format de l'horodatage affiché, en culture invariante.</summary>
    private const string TimestampFormat = "dd/MM HH:mm";

    /// <summary>Code d'erreur générique (<c>docs/ERRORS.md</c>), à défaut de message métier.</summary>
    private const string SystemErrorKey = "ERR_SYS_01";

    /// <summary>Libellé du statut en langue courante (ECR-04.D01).</summary>
    internal static string FormatStatus(LocalizationService localization, SmsStatus status)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // The resource key is built from the enum member name, e.g. Sms_Status_Sent for Sent.
        // Renaming a member therefore requires renaming its resource.
        return localization.GetString($"Sms_Status_{status}");
    }

    /// <summary>Horodatage tronqué à la minute, en heure locale (ECR-04.D05).</summary>
    internal static string FormatTimestamp(DateTime value)
        => value.ToLocalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Numéro mobile à 10 chiffres formaté <c>0XXX XX XX XX</c> (ECR-04.D06). Une valeur
    /// non conforme passe telle quelle, sans jamais exposer d'exception.
    /// </summary>
    internal static string FormatPhone(string value)
    {
        // Only exactly 10 characters are split, e.g. "0612345678" becomes "0612 34 56 78". Any
        // other length passes through unchanged.
        if (string.IsNullOrWhiteSpace(value) || value.Length != 10)
        {
            // A null value yields an empty string rather than null.
            return value ?? string.Empty;
        }

        return $"{value[..4]} {value.Substring(4, 2)} {value.Substring(6, 2)} {value.Substring(8)}";
    }

    /// <summary>
    /// Compteur du nombre de caractères restants dans le segment courant (ECR-04.D07) et
    /// nombre de segments estimé pour le corps saisi (encodage GSM-7 ou UCS-2).
    /// </summary>
    internal static string FormatSegmentCounter(LocalizationService localization, string body)
    {
        ArgumentNullException.ThrowIfNull(localization);

        var segments = SmsRules.CountSegments(body);
        var remaining = SmsRules.RemainingInLastSegment(body);
        var encoding = localization.GetString(
            SmsRules.IsGsm7(body) ? "Sms_Encoding_Gsm7" : "Sms_Encoding_Ucs2");
        // The singular resource takes two placeholders (remaining, encoding) and the plural takes
        // three (remaining, segments, encoding). Keep each key's placeholder order in line with
        // these arguments.
        return segments == 1
            ? localization.GetFormattedString(
                "Sms_Dialog_SegmentCounter_One", remaining.ToString(CultureInfo.InvariantCulture), encoding)
            : localization.GetFormattedString(
                "Sms_Dialog_SegmentCounter", remaining.ToString(CultureInfo.InvariantCulture), segments.ToString(CultureInfo.InvariantCulture), encoding);
    }

    /// <summary>Libellé pluriel — singulier du nombre de segments d'un SMS dans la file (ECR-04.D07).</summary>
    internal static string FormatSegments(LocalizationService localization, int segmentCount)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // Only exactly 1 uses the singular form. Zero and all other counts use the plural.
        return segmentCount == 1
            ? localization.GetString("Sms_SegmentCount_One")
            : localization.GetFormattedString("Sms_SegmentCount", segmentCount.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Sens du texte, résolu comme pour le reste de l'application (<see cref="BidiText"/>).</summary>
    internal static FlowDirection ResolveFlowDirection(string? body)
        => BidiText.ResolveFlowDirection(body);

    /// <summary>Libellé d'absence lorsqu'une valeur manque (ECR-04.D06) — jamais null, jamais vide.</summary>
    internal static string OrDash(LocalizationService localization, string? value)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return string.IsNullOrWhiteSpace(value) ? localization.GetString("Common_NoValue") : value;
    }

    /// <summary>
    /// Message utilisateur d'une erreur API (ECR-06) : code métier résolu en
    /// message localisé ; <see cref="SystemErrorKey"/> à défaut d'un code. L'argument de
    /// contexte éventuel est appliqué au message.
    /// </summary>
    internal static string ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(exception);

        // A missing or empty business code falls back to ERR_SYS_01, so the user never sees a
        // technical message.
        var key = string.IsNullOrEmpty(exception.ErrorCode)
            ? SystemErrorKey
            : exception.ErrorCode;
        var argument = exception.ErrorArgument;
        // The context argument is formatted in only when it is non-empty. Otherwise the plain
        // message is used.
        return string.IsNullOrEmpty(argument)
            ? localization.GetErrorMessage(key)
            : localization.GetFormattedErrorMessage(key, argument);
    }
}
