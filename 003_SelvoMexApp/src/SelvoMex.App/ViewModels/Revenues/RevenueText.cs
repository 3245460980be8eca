using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>
/// Display formatting for the accounting screens. The method, amount and error renderings are the
/// encaissement's, reused verbatim (proposal 7 §4.1, §9.3) — a revenue line records an encaissement,
/// so it owes it the same wording.
/// </summary>
internal static class RevenueText
{
    /// <summary>
    /// Fixed patterns with the invariant culture: day first and a 24-hour clock, whatever the UI
    /// culture is.
    /// </summary>
    private const string DateFormat = "dd/MM/yyyy";
    private const string TimeFormat = "HH:mm";

    internal static string FormatAmountDa(LocalizationService localization, long amountCts)
        => PaymentText.FormatAmountDa(localization, amountCts);

    internal static string FormatMethod(LocalizationService localization, PaymentMethod method)
        => PaymentText.FormatMethod(localization, method);

    internal static string FormatDate(DateOnly value) => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    internal static string FormatTime(DateTime value) => value.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, empty and whitespace-only names all show the clinic wording.
    /// </summary>
    internal static string FormatPractitioner(LocalizationService localization, string? practitionerName)
        => string.IsNullOrWhiteSpace(practitionerName)
            ? localization.GetString("Revenues_Practitioner_Clinic")
            : practitionerName;

    // --- ApiException code resolution (proposal 7 §9.3) ---

    /// <summary>
    /// Resolves the server's diagnostic code to localised text, formatting the accompanying value —
    /// every code SelvoMex.Domain.Exceptions raises carries one, and the string must not leak. A
    /// date becomes "dd/MM/yyyy"; a number becomes the Algerian display ("2 500 DA"). Null when the
    /// resource is missing: the caller reports its own fallback.
    /// </summary>
    internal static string? ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(localization);

        // No code at all yields null, leaving the fallback text to the caller.
        if (exception.ErrorCode is not { } code)
            return null;

        // A code without an argument uses the plain message, with nothing to format.
        if (exception.ErrorArgument is not { } argument)
            return localization.GetErrorMessage(code);

        // A date diagnostic (EntryDate) carries an ISO date.
        if (DateOnly.TryParseExact(argument, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return localization.GetFormattedErrorMessage(code, FormatDate(date));

        // Everything else carries a decimal amount, in DA.
        var formatted = decimal.TryParse(argument, NumberStyles.Number, CultureInfo.InvariantCulture, out var whole)
            ? SelvoMex.Domain.Clinical.MoneyFormat.FromDinars(whole) // whole DA (cap, discount) · "2 500 DA"
            : argument;                                               // unparseable (a clock instant) · verbatim
        // An argument that parses as neither a date nor a number is passed through unchanged.
        return localization.GetFormattedErrorMessage(code, formatted);
    }
}
