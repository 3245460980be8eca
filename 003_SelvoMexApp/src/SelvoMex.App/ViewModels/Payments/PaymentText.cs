using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>Shared Payments display and parsing helpers kept free of view-model state.</summary>
internal static class PaymentText
{
    /// <summary>The shared list date format: day-month-year, slash-separated.</summary>
    private const string DateFormat = "dd/MM/yyyy";

    /// <summary>
    /// Delegates to the shared <see cref="SelvoMex.App.ViewModels.Patients.PatientTextFormatter.FormatAmountDa"/>
    /// so this module keeps a single implementation.
    /// </summary>
    /// <param name="localization">The localization service resolving the culture-aware formatting.</param>
    /// <param name="amountCts">The amount in centimes.</param>
    /// <returns>The formatted, localized amount display text.</returns>
    internal static string FormatAmountDa(LocalizationService localization, long amountCts) =>
        SelvoMex.App.ViewModels.Patients.PatientTextFormatter.FormatAmountDa(localization, amountCts);

    /// <summary>Renders a centimes amount through the shared money format.</summary>
    /// <param name="amountCts">The amount in centimes.</param>
    /// <returns>The formatted amount.</returns>
    internal static string FormatAmount(long amountCts) => MoneyFormat.FromCentimes(amountCts);

    /// <summary>Resolves a payment method's localized display label.</summary>
    /// <param name="localization">The localization service resolving the label.</param>
    /// <param name="method">The payment method.</param>
    /// <returns>The localized method label.</returns>
    internal static string FormatMethod(LocalizationService localization, PaymentMethod method)
        => localization.GetString("Payments_Method_" + method);

    /// <summary>Resolves a receivable's localized status display label.</summary>
    /// <param name="localization">The localization service resolving the label.</param>
    /// <param name="status">The receivable status.</param>
    /// <returns>The localized status label.</returns>
    internal static string FormatStatus(LocalizationService localization, ReceivableStatus status)
        => localization.GetString("Payments_Status_" + status);

    /// <summary>Resolves an installment's localized derived-state display label.</summary>
    /// <param name="localization">The localization service resolving the label.</param>
    /// <param name="state">The installment's derived state.</param>
    /// <returns>The localized installment-state label.</returns>
    internal static string FormatInstallmentState(LocalizationService localization, InstallmentState state)
        => localization.GetString("Payments_Installment_" + state);

    /// <summary>
    /// Renders a date-valued Payments field as day-month-year, or the localized
    /// no-value placeholder when the field is absent.
    /// </summary>
    /// <param name="localization">The localization service resolving the placeholder.</param>
    /// <param name="value">The date, or <see langword="null"/>.</param>
    /// <returns>The formatted date or the localized placeholder.</returns>
    internal static string FormatDate(LocalizationService localization, DateOnly? value) => value is { } date
        ? date.ToString(DateFormat, CultureInfo.InvariantCulture)
        : localization.GetString("Common_NoValue");

    /// <summary>
    /// Renders a timestamp shown to the clinic operator — such as a debtor's
    /// last payment — as day-month-year, or the localized no-value placeholder
    /// when the field is absent.
    /// </summary>
    /// <param name="localization">The localization service resolving the placeholder.</param>
    /// <param name="value">The timestamp, or <see langword="null"/>.</param>
    /// <returns>The formatted date or the localized placeholder.</returns>
    internal static string FormatLocalDate(LocalizationService localization, DateTime? value) => value is { } timestamp
        ? timestamp.ToString(DateFormat, CultureInfo.InvariantCulture)
        : localization.GetString("Common_NoValue");

    /// <summary>
    /// Maps a server rejection's wire error metadata onto its localized message, or
    /// <see langword="null"/> when the key carries no message key.
    /// </summary>
    /// <param name="localization">The localization service resolving the message.</param>
    /// <param name="errorKey">The wire error-message key, or <see langword="null"/>.</param>
    /// <param name="errorArgument">The key's optional argument, or <see langword="null"/>.</param>
    /// <returns>The resolved message text, or <see langword="null"/>.</returns>
    internal static string? ResolveError(LocalizationService localization, string? errorKey, string? errorArgument)
    {
        // A missing key means there is no message to show, so callers get null rather than
        // placeholder text.
        if (errorKey is null)
        {
            return null;
        }

        // With no argument, the key resolves to its plain message and no formatting step runs.
        if (errorArgument is null)
        {
            return localization.GetErrorMessage(errorKey);
        }

        // A numeric argument is an amount in dinars: render it in the shared money
        // format rather than echoing the server's raw decimal back at the operator.
        string renderedArgument = decimal.TryParse(
            errorArgument,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out decimal dinars)
            ? Domain.Clinical.MoneyFormat.FromDinars(dinars)
            : errorArgument;

        // The argument reaches the message either money-formatted, when it parsed as a decimal, or
        // exactly as the server sent it.
        return localization.GetFormattedErrorMessage(errorKey, renderedArgument);
    }

    /// <summary>
    /// Maps a thrown <see cref="Services.Api.ApiException"/>'s wire error metadata exactly as
    /// <see cref="ResolveError(LocalizationService, string?, string?)"/> does for a
    /// payload carrying them.
    /// </summary>
    /// <param name="localization">The localization service resolving the message.</param>
    /// <param name="exception">The API rejection whose wire error metadata to resolve.</param>
    /// <returns>The resolved localized message text, or <see langword="null"/>.</returns>
    internal static string? ResolveError(LocalizationService localization, Services.Api.ApiException exception)
    {
        // Unlike the string overload, a null exception throws instead of yielding null.
        ArgumentNullException.ThrowIfNull(exception);
        return ResolveError(localization, exception.ErrorCode, exception.ErrorArgument);
    }

    /// <summary>
    /// Parses a typed decimal-dinar amount into whole centimes. Tolerates a comma
    /// decimal separator and whitespace digit grouping.
    /// </summary>
    /// <param name="text">The typed amount text.</param>
    /// <param name="amountCts">The parsed amount, when the method returns <see langword="true"/>.</param>
    /// <returns><see langword="true"/> when the text is a valid amount.</returns>
    internal static bool TryParseAmountCts(string text, out long amountCts)
    {
        // Every false return leaves amountCts at 0.
        amountCts = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Strip whitespace digit-grouping (regular, NBSP, and the U+202F thin space
        // fr-FR uses) and normalize the decimal comma so one invariant parse covers
        // every supported culture.
        string normalized = new string(text.Where(
                character => !char.IsWhiteSpace(character))
            .ToArray())
            .Replace(',', '.');

        // Only a decimal point and a leading sign are allowed. Grouping commas, exponents and
        // currency symbols fail. "1 234,56" becomes "1234.56" and parses, but "1,234.56" becomes
        // "1.234.56" and is rejected. Negative amounts pass.
        if (!decimal.TryParse(
            normalized,
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out decimal dinars))
        {
            return false;
        }

        // Sub-centime input is rounded rather than rejected. An amount past the range of long
        // throws OverflowException from the conversion instead of returning false.
        amountCts = ToCentimes(dinars);
        return true;
    }

    /// <summary>Converts a decimal-dinar value to whole centimes, rounding half away from zero.</summary>
    /// <param name="dinars">The amount in dinars.</param>
    /// <returns>The amount in whole centimes.</returns>
    internal static long ToCentimes(decimal dinars)
        => (long)Math.Round(
            dinars * MoneyFormat.CentimesPerDinar,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// Renders a centimes amount back to a culture-invariant decimal-dinar string.
    /// </summary>
    /// <param name="amountCts">The amount in centimes.</param>
    /// <returns>The amount as a culture-invariant decimal-dinar string.</returns>
    internal static string FormatDinarsArgument(long amountCts)
        => (amountCts / 100M).ToString(CultureInfo.InvariantCulture);
}
