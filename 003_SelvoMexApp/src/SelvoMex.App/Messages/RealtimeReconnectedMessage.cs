namespace SelvoMex.App.Messages;

/// <summary>
/// Publié quand la connexion temps réel au serveur est rétablie : les événements manqués pendant la
/// coupure ne seront pas rejoués, les vues rechargent donc leurs données.
/// </summary>
public sealed record RealtimeReconnectedMessage;
