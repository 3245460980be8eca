namespace SelvoMex.App.ViewModels.Dashboard;

/// <summary>
/// Case du calendrier de chaque mois du tableau de bord.
/// <para>
/// Le flag <c>IsCurrentMonth</c> permet à la view de griser les jours
/// qui n'appartiennent pas au mois affiché (fin du mois précédent + début
/// du mois suivant).
/// </para>
/// </summary>
public sealed record CalendarDayItem(
    string Text,
    bool IsToday,
    bool IsCurrentMonth,
    bool IsWeekend);
