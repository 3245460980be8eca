using System.Collections.ObjectModel;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Un mois de l'agenda fiscal : son titre humain ("juillet 2026"), ses
/// <paramref name="Events"/> (<see cref="FiscalEventRow"/>, collection observable pour que
/// les actions sur un evenement se repercutent a l'affichage) et <paramref name="HasLate"/>
/// (au moins une echeance en retard dans le mois).</summary>
public sealed record FiscalMonthGroup(
    string MonthTitle,
    ObservableCollection<FiscalEventRow> Events,
    bool HasLate);
