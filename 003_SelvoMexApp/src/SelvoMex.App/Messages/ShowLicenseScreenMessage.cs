namespace SelvoMex.App.Messages;

/// <summary>Demande au shell d'ouvrir l'écran de la licence (Paramètres).</summary>
public sealed record ShowLicenseScreenMessage;
