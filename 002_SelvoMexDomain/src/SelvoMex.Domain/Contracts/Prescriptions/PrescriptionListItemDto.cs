/*
 * Immutable prescription summary pairing patient and practitioner ids with names, holding a line
 * count instead of lines.
 */
namespace SelvoMex.Domain.Contracts.Prescriptions;

using SelvoMex.Domain.Enums;

public sealed record PrescriptionListItemDto(
    int Id,
    string Number,
    int PatientId,
    string PatientFullName,
    int PractitionerId,
    string PractitionerName,
    DateOnly IssuedDate,
    Language Language,
    int LineCount,
    bool IsPrinted);
