namespace SelvoMex.App.Messages;

/// <summary>Demande au shell d'ouvrir la fiche d'un patient, ou la liste des patients sans identifiant.</summary>
public sealed record PatientNavigationMessage(int? PatientId);
