/*
 * Defines the request for adding a patient to the waiting queue.
 */
namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record AddWaitingQueueEntryRequest(
    int PatientId,
    bool IsEmergency = false,
    int? AppointmentId = null);
