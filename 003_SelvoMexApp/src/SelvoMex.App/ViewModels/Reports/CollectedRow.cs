using System.Windows;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// One collected-payment row as a report shows it: every cell already text.
/// </summary>
/// <param name="AmountValue">
/// The plain-decimal value of <see cref="AmountText"/>, so the Amount column
/// can sort by number rather than by text.
/// </param>
/// <param name="IsReversal">
/// Whether the payment is a correction row, i.e. its amount is negative.
/// </param>
public sealed record CollectedRow(
    string Date,
    string Label,
    string PatientName,
    string MethodLabel,
    string AmountText,
    decimal AmountValue,
    bool IsReversal)
{
    /// <summary>
    /// The label cell's reading direction, resolved from its content.
    /// </summary>
    public System.Windows.FlowDirection LabelDirection =>
        SelvoMex.App.ViewModels.Common.BidiText.ResolveFlowDirection(Label);

    /// <summary>
    /// Builds the row with its formatted, localized cells.
    /// </summary>
    internal static CollectedRow From(CollectedRowDto row, LocalizationService localization)
    {
        // Both arguments are dereferenced below, so a null fails here with its name.
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(localization);
        // A reversal is any strictly negative amount; zero cents is an ordinary row. A blank label
        // or patient name shows the dash, and the method label is looked up by the key
        // "Payments_Method_" plus the method.
        return new CollectedRow(
            Date: ReportText.Date(row.EntryDate),
            Label: ReportRowFormat.Or(row.Label),
            PatientName: ReportRowFormat.Or(row.PatientName),
            MethodLabel: localization.GetString("Payments_Method_" + row.Method),
            AmountText: ReportText.Money(row.AmountCts),
            AmountValue: ReportText.MoneyValue(row.AmountCts),
            IsReversal: row.AmountCts < 0);
    }
}
