/*
 * Immutable record for one waiting-queue entry: patient identity and phone, arrival, status,
 * emergency flag, rank and ticket number, nullable called, started and done times, and an optional
 * linked appointment.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.WaitingQueue;

public sealed record WaitingQueueEntryDto(
    int Id,
    int PatientId,
    string PatientFullName,
    string PatientPhone,
    DateOnly EntryDate,
    DateTime ArrivalAt,
    WaitingStatus Status,
    bool IsEmergency,
    int Rank,
    int TicketNumber,
    DateTime? CalledAt,
    DateTime? StartedAt,
    DateTime? DoneAt,
    int? AppointmentId,
    DateTime? AppointmentStartAt,
    string? AppointmentPractitionerName
);
