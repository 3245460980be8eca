namespace SelvoMex.App.Messages;

/// <summary>Demande au shell d'ouvrir les ordonnances : l'éditeur, ou la liste.</summary>
public sealed record PrescriptionNavigationMessage(bool IsEditor);
