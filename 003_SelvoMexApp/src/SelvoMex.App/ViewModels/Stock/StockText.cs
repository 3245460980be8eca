/*
 * Text helpers for the Stock view models, with no state of their own. Amounts, optional dates and
 * payment methods are passed on to Payments.PaymentText so they display the same way as on the
 * payment screens. Fixed dates, counts and quantities are formatted with set patterns, and enum
 * labels come from localization keys built from each enum's member name. StockTakeLineRow parses
 * the typed count with TryParseQuantity, subtracts the theoretical quantity, then shows the result
 * with FormatSignedQuantity and flags it short or over using QuantityEpsilon.
 */
using System.Globalization;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// Text helpers shared by the Stock ViewModels: localized enum labels, the Algerian
/// UI's day/month/year date display, and quantity formatting/parsing.
/// </summary>
internal static class StockText
{
    /// <summary>
    /// Formatted with the invariant culture, so the separator stays a slash whatever the current
    /// culture.
    /// </summary>
    private const string DateFormat = "dd/MM/yyyy";

    /// <summary>Two quantities closer than this are considered identical.</summary>
    internal const double QuantityEpsilon = 1e-9;

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 3 gives "3", 2.50 gives "2.5", 1.23456
    /// gives "1.2346".
    /// </summary>
    private const string QuantityFormat = "0.####";
    /// <summary>
    /// Positive, negative and zero sections: 1.5 gives "+1.5", -2 gives "-2", 0 gives "0".
    /// </summary>
    private const string SignedQuantityFormat = "+0.####;-0.####;0";

    /// <summary>
    /// Each key is the prefix followed by the enum member's name.
    /// </summary>
    private const string MovementKeyPrefix = "StockMovementType_";
    private const string CategoryKeyPrefix = "StockItemCategory_";
    private const string TakeStatusKeyPrefix = "StockTakeStatus_";

    internal static string FormatAmountDa(LocalizationService localization, long amountCts)
        => Payments.PaymentText.FormatAmountDa(localization, amountCts);

    internal static string FormatAmount(long amountCts)
        => Payments.PaymentText.FormatAmount(amountCts);

    internal static bool TryParseAmountCts(string? text, out long amountCts)
        => Payments.PaymentText.TryParseAmountCts(text, out amountCts);

    internal static string FormatDate(DateOnly value)
        => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    internal static string FormatDate(LocalizationService localization, DateOnly? value)
        => Payments.PaymentText.FormatDate(localization, value);

    internal static string FormatMoment(DateTime value)
        => value.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike the other formats, this uses the current culture's group separator.
    /// </summary>
    internal static string FormatCount(int value)
        => value.ToString("N0", CultureInfo.CurrentCulture);

    internal static string FormatQuantity(double value)
        => value.ToString(QuantityFormat, CultureInfo.InvariantCulture);

    internal static string FormatSignedQuantity(double value)
        => value.ToString(SignedQuantityFormat, CultureInfo.InvariantCulture);

    internal static bool TryParseQuantity(string? text, out double quantity)
    {
        // Quantity stays zero on every false return.
        quantity = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // All whitespace is removed and commas become points, so "1 250,5" parses as 1250.5.
        var normalized = new string([.. text.Where(c => !char.IsWhiteSpace(c))]).Replace(',', '.');
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out quantity);
    }

    internal static string FormatMovementType(LocalizationService localization, StockMovementType type)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetEnumLabel(MovementKeyPrefix + type);
    }

    internal static string FormatCategory(LocalizationService localization, StockItemCategory category)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetEnumLabel(CategoryKeyPrefix + category);
    }

    internal static string FormatTakeStatus(LocalizationService localization, StockTakeStatus status)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetEnumLabel(TakeStatusKeyPrefix + status);
    }

    internal static string FormatMethod(LocalizationService localization, PaymentMethod method)
        => Payments.PaymentText.FormatMethod(localization, method);

    /// <summary>A dash for an empty value; otherwise the value unchanged.</summary>
    internal static string OrDash(LocalizationService localization, string? value)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return string.IsNullOrWhiteSpace(value) ? localization.GetString("Common_NoValue")! : value;
    }

    internal static string ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(exception);

        // A code that carries an argument gets the formatted message; otherwise the plain message
        // for that code.
        return exception.ErrorArgument is { } argument
            ? localization.GetFormattedErrorMessage(exception.ErrorCode, argument)
            : localization.GetErrorMessage(exception.ErrorCode);
    }
}
