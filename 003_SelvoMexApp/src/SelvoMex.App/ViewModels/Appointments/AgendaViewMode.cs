namespace SelvoMex.App.ViewModels.Appointments;

/// <summary>Modes d'affichage du calendrier : une journée (une colonne par médecin) ou une semaine ouvrable (une colonne par jour, médecin par défaut).</summary>
public enum AgendaViewMode
{
    /// <summary>Vue d'un jour : colonnes par médecin, pastilles pacient centrées.</summary>
    Day = 1,

    /// <summary>Vue semaine ouvrable : colonnes par jour, pastilles par médecin.</summary>
    Week = 2
}
