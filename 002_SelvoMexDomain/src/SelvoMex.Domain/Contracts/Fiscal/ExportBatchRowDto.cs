/*
 * Immutable record of one export's date range, format, file path and UTC creation time.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record ExportBatchRowDto(
    int Id,
    DateOnly From,
    DateOnly To,
    ExportFormat Format,
    string FilePath,
    DateTime CreatedAtUtc);
