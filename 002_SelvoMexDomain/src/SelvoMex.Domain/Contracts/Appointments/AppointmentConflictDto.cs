/*
 * Read-only record of one appointment that clashes with another booking, carrying patient and
 * practitioner names for display; the two flags say which side clashes, and both may be true.
 */
using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Appointments;
public sealed record AppointmentConflictDto(
    int                Id,
    int                PatientId,
    string             PatientFullName,
    int                PractitionerId,
    string             PractitionerName,
    DateTime           StartAt,
    DateTime           EndAt,
    AppointmentStatus  Status,
    bool               IsPractitionerConflict,
    bool               IsPatientConflict);
