using SelvoMex.App.Services;
using SelvoMex.Domain.Reports;
using Wpf.Ui.Controls;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// One report card in the catalog.
/// </summary>
public sealed record ReportCard(
    ReportCode Code,
    string DisplayCode,
    string Title,
    string Description,
    SymbolRegular Icon)
{
    /// <summary>
    /// Composes one card from a definition and the UI language.
    /// </summary>
    /// <param name="definition">The report contract.</param>
    /// <param name="localization">The language source.</param>
    /// <returns>The card.</returns>
    public static ReportCard From(
        ReportDefinition definition,
        LocalizationService localization)
    {
        // The card keeps the code and derives every text from it, so title and description follow
        // the UI language at the moment the card is composed.
        ArgumentNullException.ThrowIfNull(definition);
        return new ReportCard(
            definition.Code,
            ReportCatalog.ToDisplayCode(definition.Code),
            ReportText.Title(localization, definition.Code),
            ReportText.Description(localization, definition.Code),
            IconFor(definition.Section));
    }

    private static SymbolRegular IconFor(ReportSection section)
    {
        // Any section other than Logistics and Activity, including one added later, gets the
        // receipt icon.
        return section switch
        {
            ReportSection.Logistics => SymbolRegular.PillMultiple24,
            ReportSection.Activity => SymbolRegular.Stethoscope24,
            _ => SymbolRegular.ReceiptMoney24
        };
    }
}

/// <summary>
/// One catalog section with its cards.
/// </summary>
public sealed record ReportSectionGroup(
    ReportSection Section,
    string Title,
    IReadOnlyList<ReportCard> Cards);
