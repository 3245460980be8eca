using SelvoMex.Domain.Abstractions;

namespace SelvoMex.Domain.Events;

/// <summary>
/// Pushes a domain event to the connected workstations (R-Infra-3). The transport sits
/// behind this seam (ARCH-3).
/// </summary>
public interface IEventBroadcaster
{
    /// <summary>
    /// Sends one event to the connected clients.
    /// </summary>
    /// <remarks>
    /// Best effort by design (R-Infra-7): errors never roll back the action that produced
    /// the event.
    /// </remarks>
    Task BroadcastAsync(EventEnvelope domainEvent, CancellationToken cancellationToken = default);
}
