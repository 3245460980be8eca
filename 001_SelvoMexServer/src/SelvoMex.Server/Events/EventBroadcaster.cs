using SelvoMex.Domain.Events;
using SelvoMex.Server.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace SelvoMex.Server.Events;

/// <summary>
/// Pousse un evenement du domaine a tous les postes connectes, sur le hub SignalR partage de la composition.
/// </summary>
public sealed class EventBroadcaster : IEventBroadcaster
{
    /// <summary>Hub SignalR partage avec la composition.</summary>
    private readonly IHubContext<EventsHub> _hubContext;

    /// <summary>Construit le diffuseur sur le hub SignalR.</summary>
    /// <param name="hubContext">Contexte du hub partage de la composition.</param>
    public EventBroadcaster(IHubContext<EventsHub> hubContext)
    {
        _hubContext = hubContext;
    }

    /// <inheritdoc />
    public Task BroadcastAsync(
        EventEnvelope domainEvent,
        CancellationToken cancellationToken = default)
    {
        // Null is rejected before anything is sent, since GetType() below needs an instance. The
        // runtime type is used, so each subclass goes out under its own short name. Two types with
        // the same name in different namespaces would share one event name.
        ArgumentNullException.ThrowIfNull(domainEvent);

        // Le nom du type CLR est le nom d'evenement SignalR — la meme chaine que la methode du hub client,
        // sans constante parallele a tenir en phase.
        return _hubContext.Clients.All.SendAsync(
            domainEvent.GetType().Name,
            domainEvent,
            cancellationToken);
    }
}
