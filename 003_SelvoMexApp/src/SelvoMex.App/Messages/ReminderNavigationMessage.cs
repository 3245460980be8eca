namespace SelvoMex.App.Messages;

/// <summary>Demande au shell d'ouvrir le module de l'entité liée à un rappel.</summary>
public sealed record ReminderNavigationMessage(string LinkedEntityType, int? LinkedEntityId);
