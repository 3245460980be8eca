using Microsoft.AspNetCore.SignalR;

namespace SelvoMex.Server.Hubs;

/// <summary>
/// Hub SignalR inscrit dans le pipeline de la composition, par lequel les evenements du domaine sont diffuses.
/// </summary>
public sealed class EventsHub : Hub;
