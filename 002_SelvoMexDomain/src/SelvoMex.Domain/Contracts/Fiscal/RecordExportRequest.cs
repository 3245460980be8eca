/*
 * Immutable request carrying an export's date range, format, file path and a read-only list of
 * declaration Ids.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record RecordExportRequest(
    DateOnly From,
    DateOnly To,
    ExportFormat Format,
    string FilePath,
    IReadOnlyList<int> DeclarationIds);
