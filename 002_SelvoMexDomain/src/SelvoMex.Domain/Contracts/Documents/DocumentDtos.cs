namespace SelvoMex.Domain.Contracts.Documents;

// The Ticket de RDV — a printable ticket given to a patient/guardian at the
// reception.
public sealed record AppointmentTicketDocumentDto(
    int AppointmentId,
    DocumentPatientDto Patient,
    DateTime StartAt,
    string PractitionerName,
    string Reason,
    DateOnly IssuedOn);
