using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Messages;

/// <summary>Publié quand l'état de la licence change (activation, rafraîchissement).</summary>
public sealed record LicenseStateChangedMessage(LicenseState State);
