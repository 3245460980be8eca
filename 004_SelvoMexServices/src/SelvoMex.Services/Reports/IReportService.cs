using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Reports;

namespace SelvoMex.Services.Reports;

/// <summary>
/// The M07 analytic reports: trends, patient file and recurring practice
/// (PRD/08-Rapports-et-indicateurs.md). Every report is tenant-scoped by
/// <c>FILTER.clinic_id</c> and gated by <c>ReportCatalogue.IsVisibleTo</c>, so a
/// role that may not see a report never reaches its definition — this facade is
/// the runtime's only entry to the definitions.
/// </summary>
public interface IReportService
{
	/// <summary>
	/// Load and evaluate one report. The caller's role decides both reachability
	/// (<see cref="ReportOperationStatus.Forbidden"/>) and, for receivables and
	/// remaining-to-pay, the aggregation level applied.
	/// </summary>
	Task<ReportOperationResult<ReportPayloadDto>> GetReportAsync(
		ReportCode code,
		ReportQueryDto query,
		ReportActionContext context,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Record that the caller exported a report. Export is traced separately
	/// from generation, so it needs the same visibility gate: a report the
	/// caller cannot see is refused rather than logged.
	/// </summary>
	Task<ReportOperationResult> RecordExportAsync(
		ReportCode code,
		ReportActionContext context,
		CancellationToken cancellationToken = default);
}
