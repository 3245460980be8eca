/*
 * Carries a report operation's status and optional error code, with a generic subtype adding an
 * optional value.
 */
namespace SelvoMex.Services.Reports;

public record class ReportOperationResult(ReportOperationStatus Status, string? ErrorCode = null);

public sealed record class ReportOperationResult<TValue>(ReportOperationStatus Status, TValue? Value = default, string? ErrorCode = null) : ReportOperationResult(Status, ErrorCode);
