namespace SelvoMex.App.Messages;

/// <summary>Demande au shell d'ouvrir la page des rappels.</summary>
public sealed record RemindersNavigationMessage;
