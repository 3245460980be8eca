using System.Windows;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>One billed-work row as a report shows it — the collected row's counterpart.</summary>
public sealed record BilledRow(
    string PractitionerName,
    string CategoryLabel,
    string ActLabel,
    string CountText,
    int Count,
    string BilledText,
    decimal BilledValue)
{
    /// <summary>
    /// The act cell's reading direction, resolved from its content.
    /// </summary>
    public System.Windows.FlowDirection ActDirection =>
        SelvoMex.App.ViewModels.Common.BidiText.ResolveFlowDirection(ActLabel);

    /// <summary>
    /// Builds the row with its formatted, localized cells.
    /// </summary>
    internal static BilledRow From(BilledRowDto row, LocalizationService localization)
    {
        // Both arguments are read below; checking first names the null one instead of failing
        // midway.
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(localization);
        // Count and BilledValue keep plain numbers beside the text so those columns sort
        // numerically. ActDirection is resolved from the joined code-and-label text.
        return new BilledRow(
            PractitionerName: row.PractitionerName,
            CategoryLabel: localization.GetEnumLabel("ActCategory_" + row.Category),
            ActLabel: row.ActCode + " — " + row.ActLabel,
            CountText: ReportRowFormat.Count(row.Count),
            Count: row.Count,
            BilledText: ReportText.Money(row.BilledCts),
            BilledValue: ReportText.MoneyValue(row.BilledCts));
    }
}
