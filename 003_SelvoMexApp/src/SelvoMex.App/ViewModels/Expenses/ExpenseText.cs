/*
 * Formatting and search helpers shared by the expense rows and view models. Amount formatting and
 * parsing delegate to the payment helpers, so amounts appear and parse the same way as there.
 * Dates use a fixed day/month/year pattern, and counts follow the current culture. Category names
 * and API errors are resolved through the localization service.
 */
using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Expenses;

internal static class ExpenseText
{
    /// <summary>
    /// Matching ignores case and nonspacing marks, so a term typed without accents still matches an
    /// accented value.
    /// </summary>
    private const CompareOptions SearchOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
    private const string DateFormat = "dd/MM/yyyy";

    internal static string FormatAmountDa(LocalizationService localization, long amountCts)
        => PaymentText.FormatAmountDa(localization, amountCts);

    internal static string FormatAmount(long amountCts) => PaymentText.FormatAmount(amountCts);

    internal static bool TryParseAmountCts(string? text, out long amountCts)
        => PaymentText.TryParseAmountCts(text, out amountCts);

    /// <summary>
    /// The invariant culture keeps the slashes literal, whatever the UI culture is.
    /// </summary>
    internal static string FormatDate(DateOnly value)
        => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// N0 adds group separators and no decimals, so 1234 shows as 1,234 under an English culture.
    /// </summary>
    internal static string FormatCount(int value)
        => value.ToString("N0", CultureInfo.CurrentCulture);

    internal static string FormatCategory(LocalizationService localization, ExpenseCategoryDto category)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(category);

        // The Arabic label is used only when the UI is Arabic and that label is not blank. Every
        // other case falls back to the French label.
        return localization.CurrentLanguage == Language.Ar && !string.IsNullOrWhiteSpace(category.LabelAr)
            ? category.LabelAr
            : category.LabelFr;
    }

    internal static string OrDash(LocalizationService localization, string? value)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return string.IsNullOrWhiteSpace(value) ? localization.GetString("Common_NoValue") : value;
    }

    /// <summary>
    /// A null or empty value never matches. An empty term matches any non-empty value, because
    /// IndexOf returns 0 for it.
    /// </summary>
    internal static bool Contains(string? value, string term)
        => !string.IsNullOrEmpty(value)
            && CultureInfo.InvariantCulture.CompareInfo.IndexOf(value, term, SearchOptions) >= 0;

    internal static string ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(localization);

        // Errors that carry an argument use the formatted message so the argument can be inserted.
        // Errors without one use the plain message for the code.
        return exception.ErrorArgument is null
            ? localization.GetErrorMessage(exception.ErrorCode)
            : localization.GetFormattedErrorMessage(exception.ErrorCode, exception.ErrorArgument);
    }
}
