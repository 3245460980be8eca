/*
 * Turns patient values into display strings. Fixed text and templates come from
 * LocalizationService by key. A missing or empty value resolves to a fallback key, which defaults
 * to the common no-value entry. Dates always use a day/month/year pattern with invariant culture,
 * so the layout does not change with the user's locale.
 */
using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Patients;

internal static class PatientTextFormatter
{
    private const string NoValueKey = "Common_NoValue";
    private const string AmountKey = "Common_AmountDa";
    private const string AgeYearsKey = "Patients_AgeYears";
    private const string AgeEstimatedKey = "Patients_AgeEstimated";
    private const string DateFormat = "dd/MM/yyyy";

    internal static string FormatFullName(string lastName, string firstName)
    {
        // Trim removes the separator when one part is empty. For example, "Dupont" and "" gives
        // "Dupont", not "Dupont ".
        return string.Join(' ', [lastName, firstName]).Trim();
    }

    internal static string FormatAge(
        LocalizationService localization,
        int? ageYears,
        bool isEstimated,
        string fallbackKey = NoValueKey)
    {
        if (ageYears is null)
        {
            return localization.GetString(fallbackKey);
        }

        // The year count is formatted with N0 in the current culture. For an estimated age, the
        // finished age text is wrapped again in the estimated template.
        string age = localization.GetFormattedString(
            AgeYearsKey,
            ageYears.Value.ToString("N0", CultureInfo.CurrentCulture));
        return isEstimated ? localization.GetFormattedString(AgeEstimatedKey, age) : age;
    }

    internal static string FormatGender(
        LocalizationService localization,
        Gender? gender,
        string fallbackKey = NoValueKey)
    {
        return gender is null
            ? localization.GetString(fallbackKey)
            : localization.GetEnumLabel($"Gender_{gender.Value}");
    }

    internal static string FormatAmountDa(LocalizationService localization, long amountCts)
    {
        // The amount is converted by MoneyFormat.FromCentimes before being placed in the amount
        // template.
        return localization.GetFormattedString(AmountKey, MoneyFormat.FromCentimes(amountCts));
    }

    internal static string FormatBalance(LocalizationService localization, long balanceCts)
    {
        // Only a positive balance is shown as an amount. Zero or negative, for example -500, shows
        // the no-value text.
        return balanceCts > 0L
            ? FormatAmountDa(localization, balanceCts)
            : localization.GetString(NoValueKey);
    }

    internal static string FormatDate(DateOnly date)
    {
        return date.ToString(DateFormat, CultureInfo.InvariantCulture);
    }

    internal static string FormatUtcDate(DateTime utcValue)
    {
        // SpecifyKind relabels the value as UTC without shifting it, so Local or Unspecified
        // inputs are treated as UTC before conversion to local time.
        DateTime specifiedUtcValue = DateTime.SpecifyKind(utcValue, DateTimeKind.Utc);
        return specifiedUtcValue.ToLocalTime().ToString(DateFormat, CultureInfo.InvariantCulture);
    }

    internal static string FormatOptional(
        LocalizationService localization,
        string? value,
        string fallbackKey = NoValueKey)
    {
        // Whitespace-only text counts as missing and gets the fallback.
        return string.IsNullOrWhiteSpace(value)
            ? localization.GetString(fallbackKey)
            : value;
    }

    internal static string FormatToothNumber(
        LocalizationService localization,
        int? toothNumber)
    {
        // Invariant culture keeps the tooth number as bare digits, with no group separators.
        return toothNumber is null
            ? localization.GetString(NoValueKey)
            : toothNumber.Value.ToString(CultureInfo.InvariantCulture);
    }
}
