/*
 * Immutable record holding the data for one laboratory work order document, including an optional
 * patient, laboratory contact details, the work details, dates, cost and a ShowCost flag.
 */
using SelvoMex.Domain.Enums;
using System;

namespace SelvoMex.Domain.Contracts.Documents;

public sealed record WorkOrderDocumentDto(
    int WorkOrderId, string Number, DocumentPatientDto? Patient, string LaboratoryName, string? LaboratoryPhone, string? LaboratoryAddress,
    string WorkType, string? Material, string? Shade, string TeethFdi, string? Notes,
    DateOnly? ImpressionDate, DateOnly? SentAt, DateOnly PromisedDate,
    long CostCts, bool ShowCost, DateOnly IssuedOn);
