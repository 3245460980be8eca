using System.Collections.Generic;
using SelvoMex.Domain.Contracts.Patients;

namespace SelvoMex.Services.Patients;

/// <summary>
/// Результат операции над карточкой с возвращаемым значением.
/// </summary>
public sealed record PatientOperationResult<TValue>(
    PatientOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    IReadOnlyList<DuplicateWarningDto>? Duplicates = null)
    : PatientOperationResult(Status, ErrorCode, Duplicates);
