/*
 * Immutable request that carries only a flag to set or clear the emergency marking.
 */
namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record ChangeWaitingEmergencyRequest(bool IsEmergency);
