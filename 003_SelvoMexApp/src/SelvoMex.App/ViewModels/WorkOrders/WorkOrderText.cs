namespace SelvoMex.App.ViewModels.WorkOrders;

using System;

using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Enums;

/// <summary>
/// Display formatting shared by the work orders queue badges and edit dialog.
/// </summary>
/// <remarks>
/// Money amounts are in santimes. The money helpers delegate to the Payments <see cref="PaymentText"/>
/// implementation, so both surfaces format amounts the same way.
/// Statuses display through their <c>WorkOrderStatus_</c> localization key.
/// </remarks>
internal static class WorkOrderText
{
    private const string DateFormat = "dd/MM/yyyy";
    private const string StatusKeyPrefix = "WorkOrderStatus_";

    internal static string FormatAmountDa(LocalizationService localization, long amountCts)
        => PaymentText.FormatAmountDa(localization, amountCts);

    internal static string FormatAmount(long amountCts) => PaymentText.FormatAmount(amountCts);

    internal static bool TryParseAmountCts(string? text, out long amountCts)
        => PaymentText.TryParseAmountCts(text, out amountCts);

    /// <summary>
    /// The invariant culture keeps the "/" literal. Under the current culture, "/" in a custom
    /// format becomes that culture's date separator.
    /// </summary>
    internal static string FormatDate(DateOnly value) => value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);

    internal static string FormatDate(LocalizationService localization, DateOnly? value)
        => PaymentText.FormatDate(localization, value);

    /// <summary>
    /// N0 groups digits by the current culture with no decimals. In en-US, 1234 becomes "1,234".
    /// </summary>
    internal static string FormatCount(int value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    internal static string FormatPatientName(string? lastName, string? firstName)
        => SelvoMex.App.ViewModels.Patients.PatientTextFormatter.FormatFullName(lastName, firstName);

    internal static string FormatTooth(LocalizationService localization, int toothNumber)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // The tooth number is formatted invariantly, so it never picks up culture grouping and
        // stays a plain digit run, as in "11".
        return localization.GetFormattedString(
            "WorkOrders_Placement_Tooth",
            toothNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal static string FormatStatus(LocalizationService localization, WorkOrderStatus status)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // The key is built from the enum member name. Renaming a WorkOrderStatus member changes
        // the key it looks up.
        return localization.GetEnumLabel(StatusKeyPrefix + status.ToString());
    }

    internal static string FormatOverdue(LocalizationService localization, int daysOverdue)
    {
        ArgumentNullException.ThrowIfNull(localization);
        return localization.GetFormattedString("WorkOrders_Badge_Overdue", FormatCount(daysOverdue));
    }

    internal static string FormatTeeth(LocalizationService localization, string? teethFdi)
        => OrDash(localization, teethFdi);

    /// <summary>
    /// Returns <paramref name="value"/>, or the localized no-value placeholder when it is empty.
    /// </summary>
    internal static string OrDash(LocalizationService localization, string? value)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // A whitespace-only value counts as empty and also gets the placeholder.
        return string.IsNullOrWhiteSpace(value) ? localization.GetString("Common_NoValue") : value;
    }

    /// <summary>
    /// Maps an API error to its localized message, substituting status labels for the two-argument
    /// codes so the message shows the localized status names, not the raw enum.
    /// </summary>
    internal static string ResolveError(LocalizationService localization, ApiException exception)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(exception);

        string? argument = exception.ErrorArgument;
        // With no first argument, ErrorArgument2 is never read and the plain message is used.
        if (argument is null)
        {
            return localization.GetErrorMessage(exception.ErrorCode);
        }

        string? secondArgument = exception.ErrorArgument2;
        if (secondArgument is null)
        {
            // A single argument is passed through raw. Only the two-argument form is mapped to
            // status labels.
            return localization.GetFormattedErrorMessage(exception.ErrorCode, argument);
        }

        return localization.GetFormattedErrorMessage(
            exception.ErrorCode,
            FormatStatusName(localization, argument),
            FormatStatusName(localization, secondArgument));
    }

    private static string FormatStatusName(LocalizationService localization, string statusName)
    {
        // Unknown enum strings fall back to themselves - the API may grow statuses faster than this table.
        string key = StatusKeyPrefix + statusName;
        string label = localization.GetEnumLabel(key);
        // A label equal to its own key counts as a missing entry. The raw status name is shown
        // instead of the key.
        return string.Equals(label, key, StringComparison.Ordinal) ? statusName : label;
    }
}
