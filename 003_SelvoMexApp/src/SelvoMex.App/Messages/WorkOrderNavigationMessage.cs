namespace SelvoMex.App.Messages;

/// <summary>Demande au shell d'ouvrir le module laboratoire.</summary>
public sealed record WorkOrderNavigationMessage;
