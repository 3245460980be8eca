/*
 * Immutable request pairing a patient id with prescription lines to check for alerts.
 */
using System.Collections.Generic;

namespace SelvoMex.Domain.Contracts.Prescriptions;

public sealed record CheckPrescriptionAlertsRequest(
    int PatientId,
    IReadOnlyList<PrescriptionLineRequest> Lines);
