namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>
/// Ligne de la liste des types d'ordonnances : Nom, N lignes.
/// </summary>
public sealed record PrescriptionTemplateRow(
    int Id,
    string Name,
    string LineCountText);
