namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Une case de la grille mensuelle : <paramref name="Text"/> est le jour affiche,
/// <paramref name="IsToday"/> le jour courant, <paramref name="IsCurrentMonth"/> les cases du
/// mois affiche, <paramref name="HasEvent"/> au moins une echeance dans cette case,
/// <paramref name="HasLate"/> au moins une echeance en retard dans cette case.</summary>
public sealed record FiscalCalendarDay(
    string Text,
    bool IsToday,
    bool IsCurrentMonth,
    bool HasEvent,
    bool HasLate);
