/*
 * Produces display text for the prescription module: quantities, counts, dates, medication labels
 * and dosage sentences. The public helpers other than FormatPosology format in the current culture
 * or through LocalizationService's active language. FormatPosology instead resolves a culture from
 * an explicit Language and reads its resource strings through GetString in that culture.
 */
using System.Globalization;
using SelvoMex.App.Resources;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>
/// Textes affichés par le module Prescription : quantités, nombres, dates, libellés de médicament
/// et phrase de posologie.
/// </summary>
internal static class PrescriptionTextFormatter
{
    /// <summary>
    /// Up to four decimals, with trailing zeros dropped: 2.50 gives "2.5" and 1.23456 gives
    /// "1.2346". The decimal separator comes from the given culture, so fr-FR uses a comma.
    /// </summary>
    private const string QuantityFormat = "0.####";
    /// <summary>
    /// Always day/month/year with slashes, because the date is formatted with the invariant
    /// culture.
    /// </summary>
    private const string DateFormat = "dd/MM/yyyy";
    private const string PosologyKey = "Prescriptions_Calculator_PosologyText";
    private const string FrequencyKey = "Prescriptions_Calculator_Frequency";
    private const string FrequencyWithHoursKey = "Prescriptions_Calculator_FrequencyWithHours";

    internal static string FormatQuantity(decimal value, CultureInfo culture) =>
        value.ToString(QuantityFormat, culture);

    internal static string FormatQuantityForDisplay(this decimal value) =>
        FormatQuantity(value, CultureInfo.CurrentCulture);

    /// <summary>
    /// N0 prints no decimals and adds the current culture's group separators.
    /// </summary>
    internal static string FormatCount(int value) =>
        value.ToString("N0", CultureInfo.CurrentCulture);

    internal static string FormatDate(DateOnly date) =>
        date.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Any language other than Ar falls back to fr-FR.
    /// </summary>
    internal static CultureInfo GetCulture(Language language) => language switch
    {
        Language.Ar => CultureInfo.GetCultureInfo("ar-DZ"),
        _ => CultureInfo.GetCultureInfo("fr-FR"),
    };

    /// <summary>Libellé d'un médicament du référentiel.</summary>
    internal static string FormatMedication(MedicationDto medication)
    {
        ArgumentNullException.ThrowIfNull(medication);
        return FormatMedication(medication.CommercialName, medication.Strength, medication.Form);
    }

    /// <summary>Libellé de médicament : dénomination concentration [ — forme ], sans espaces résiduels.</summary>
    internal static string FormatMedication(string commercialName, string? strength, string? form)
    {
        // Empty parts are trimmed away. Name "A" with strength "500 mg" and no form gives "A 500
        // mg"; adding form "tablet" gives "A 500 mg — tablet".
        var label = string.Join(
            ' ',
            new[] { (commercialName ?? string.Empty).Trim(), (strength ?? string.Empty).Trim() })
            .Trim();
        var formText = (form ?? string.Empty).Trim();
        return formText.Length == 0 ? label : $"{label} — {formText}";
    }

    /// <summary>Écrit la fréquence posologique dans la langue active.</summary>
    internal static string FormatFrequency(
        LocalizationService localization, int dosesPerDay, int? hoursBetweenDoses)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // Uses the service's active language, unlike FormatPosology, which formats in the culture
        // of the language passed in.
        return hoursBetweenDoses is { } hours
            ? localization.GetFormattedString(
                FrequencyWithHoursKey, FormatCount(dosesPerDay), FormatCount(hours))
            : localization.GetFormattedString(FrequencyKey, FormatCount(dosesPerDay));
    }

    /// <summary>Phrase de posologie écrite dans la culture de la langue passée.</summary>
    internal static string FormatPosology(
        Language language,
        string concentrationLabel,
        decimal mlPerDose,
        decimal mgPerDose,
        int dosesPerDay,
        int? hoursBetweenDoses)
    {
        var culture = GetCulture(language);
        // The frequency phrase is built first in the same culture, then inserted as the last
        // argument of the posology sentence.
        var frequency = hoursBetweenDoses is { } hours
            ? GetString(FrequencyWithHoursKey, culture, FormatCountIn(dosesPerDay, culture), FormatCountIn(hours, culture))
            : GetString(FrequencyKey, culture, FormatCountIn(dosesPerDay, culture));
        return GetString(
            PosologyKey,
            culture,
            concentrationLabel,
            FormatQuantity(mlPerDose, culture),
            FormatQuantity(mgPerDose, culture),
            frequency);
    }

    private static string FormatCountIn(int value, CultureInfo culture) =>
        value.ToString("N0", culture);

    private static string GetString(string key, CultureInfo culture, params object?[] args)
    {
        // When a key is missing from the resources, the key itself is used as the format, so the
        // raw key is shown instead of an exception being raised.
        var format = Strings.ResourceManager.GetString(key, culture) ?? key;
        return string.Format(culture, format, args);
    }
}
