namespace SelvoMex.App.Messages;

/// <summary>Publié après la création d'un patient ; <paramref name="OpenFile"/> demande l'ouverture de sa fiche.</summary>
public sealed record PatientCreatedMessage(int PatientId, bool OpenFile);
