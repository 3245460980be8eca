namespace SelvoMex.App.ViewModels.Backups;

/// <summary>
/// Une ligne de l'historique des sauvegardes (§2.8.5), prete a l'affichage : tout le formatage des dates
/// et du resultat est deja fait, pour que la grille ne porte aucune logique.
/// </summary>
public sealed record BackupHistoryItem(
    string StartedAtText,
    string TriggerText,
    bool IsSuccess,
    string ResultText,
    string SizeText,
    string DestinationsText,
    string? ErrorMessage);
