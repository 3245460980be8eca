using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Patients;

/// <summary>
/// One numbered tooth on the FDI odontogram along with its current state.
/// </summary>
public sealed record ToothRecordDto(
    int Id,
    int FdiNumber,
    ToothState State,
    DateTime RecordedAt,
    string? PractitionerName,
    int? ConsultationId);
