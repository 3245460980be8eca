using System.Windows;
using SelvoMex.App.ViewModels.Common;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Part d'un graphique de répartition : libellé, montant prêt à
/// l'affichage, montant en centimes, nombre de lignes et couleur d'accent.
/// </summary>
public sealed record ReportShare(string Label, string AmountText, long AmountCts, int LineCount, string ColorHex)
{
    /// <summary>
    /// Orientation du libellé de part, déduite de son texte.
    /// </summary>
    public FlowDirection LabelDirection => BidiText.ResolveFlowDirection(Label);
}
