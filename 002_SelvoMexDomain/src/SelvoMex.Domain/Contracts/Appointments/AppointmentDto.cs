/*
 * Immutable snapshot of an appointment that flattens patient and practitioner details beside
 * timing, status and reminder choice.
 */
using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Appointments;
/// <summary>
/// Record equality compares all fourteen values, including CancelReason and the nullable
/// TreatmentSessionId, so copies differing in any single field are unequal.
/// </summary>
public sealed record AppointmentDto(
    int                 Id,
    int                 PatientId,
    string              PatientFullName,
    string              PatientPhone,
    int                 PractitionerId,
    string              PractitionerName,
    string              PractitionerColorHex,
    DateTime            StartAt,
    DateTime            EndAt,
    string              Reason,
    AppointmentStatus   Status,
    bool                ReminderOptIn,
    string              CancelReason,
    int?                TreatmentSessionId);
