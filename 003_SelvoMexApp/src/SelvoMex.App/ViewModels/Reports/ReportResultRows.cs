using System.Windows;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Une ligne du résultat de rapport, préparée pour l'affichage.
///
/// Le montant et la TVA existent en deux formes parallèles : <c>X</c> (chaîne
/// affichée, localisée) et <c>XValue</c> (décimale typée). Sans la forme
/// décimale, chaque consommateur devrait ré-analyser la chaîne formatée.
/// </summary>
public sealed record ExpenseReportRow(
    string Date,
    string Category,
    string Supplier,
    string Label,
    string PieceRef,
    string AmountText,
    decimal AmountValue,
    string VatText,
    decimal VatValue,
    bool IsReversal)
{
    /// <summary>
    /// Signe d'absence affiché pour une cellule dont le DTO ne porte pas la
    /// donnée (fournisseur/référence/libellé vides). Une cellule vide passe
    /// inaperçue à la lecture et peut être lue comme un montant nul ; ce
    /// marquage évite cette confusion.
    /// </summary>
    internal const string Absent = "—";

    /// <summary>
    /// Construit la ligne d'affichage à partir du DTO et du libellé de
    /// catégorie déjà résolu.
    /// </summary>
    internal static ExpenseReportRow From(ExpenseReportRowDto row, string categoryLabel)
    {
        // A null DTO throws here, before any field is read. categoryLabel is not checked.
        ArgumentNullException.ThrowIfNull(row);

        // Each text/value pair is built from the same cents field, so the displayed string and the
        // decimal cannot disagree. A row counts as a reversal only when the TTC amount is strictly
        // negative; zero does not, and the VAT sign is ignored. The category label is used as
        // given and is not replaced by the dash.
        return new ExpenseReportRow(
            Date: ReportText.Date(row.EntryDate),
            Category: categoryLabel,
            Supplier: Or(row.SupplierName),
            Label: Or(row.Label),
            // Référence de pièce (n° facture fournisseur).
            PieceRef: Or(row.PieceRef),
            AmountText: ReportText.Money(row.AmountTtcCts),
            AmountValue: ReportText.MoneyValue(row.AmountTtcCts),
            VatText: ReportText.Money(row.VatDeductibleCts),
            VatValue: ReportText.MoneyValue(row.VatDeductibleCts),
            IsReversal: row.AmountTtcCts < 0);
    }

    /// <summary>
    /// <see cref="BidiText.ResolveFlowDirection"/> appliqué à
    /// <see cref="Category"/> : toute donnée utilisateur poussée dans un
    /// <c>TextBlock</c> porte sa propre direction.
    /// </summary>
    public FlowDirection CategoryDirection => BidiText.ResolveFlowDirection(Category);

    /// <summary>
    /// <see cref="BidiText.ResolveFlowDirection"/> appliqué à
    /// <see cref="Supplier"/>.
    /// </summary>
    public FlowDirection SupplierDirection => BidiText.ResolveFlowDirection(Supplier);

    /// <summary>
    /// <see cref="BidiText.ResolveFlowDirection"/> appliqué à
    /// <see cref="Label"/>.
    /// </summary>
    public FlowDirection LabelDirection => BidiText.ResolveFlowDirection(Label);

    /// <summary>
    /// Null, empty and whitespace-only values all become the dash. Any other value is kept exactly
    /// as given, without trimming.
    /// </summary>
    private static string Or(string? value) => string.IsNullOrWhiteSpace(value) ? Absent : value;
}

/// <summary>
/// Un total de catégorie du rapport par catégorie — montant, volume de lignes
/// et couleur d'affichage.
/// </summary>
public sealed record ExpenseCategoryTotal(
    string Label,
    string AmountText,
    long AmountCts,
    int LineCount,
    string ColorHex)
{
    /// <summary>
    /// Construit le total d'affichage à partir du DTO de ventilation ;
    /// <paramref name="colorHex"/> est fourni par l'appelant.
    /// </summary>
    internal static ExpenseCategoryTotal From(ReportBreakdownDto breakdown, string label, string colorHex)
    {
        // Only the DTO is checked; label and colorHex pass through unchanged.
        ArgumentNullException.ThrowIfNull(breakdown);
        // AmountCts keeps the raw cents next to the formatted text, so totals can be sorted or
        // summed without parsing the display string.
        return new ExpenseCategoryTotal(
            Label: label,
            AmountText: ReportText.Money(breakdown.AmountCts),
            AmountCts: breakdown.AmountCts,
            LineCount: breakdown.LineCount,
            ColorHex: colorHex);
    }

    /// <summary>
    /// <see cref="BidiText.ResolveFlowDirection"/> appliqué à
    /// <see cref="Label"/> : toute donnée utilisateur poussée dans un
    /// <c>TextBlock</c> porte sa propre direction.
    /// </summary>
    public FlowDirection LabelDirection => BidiText.ResolveFlowDirection(Label);
}
