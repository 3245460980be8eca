using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Reports;

namespace SelvoMex.App.Services.Api;

/// <summary>Client des éditions du menu Reports : paramètres d'un code → tableau projeté.</summary>
public interface IReportsApiClient
{
    /// <summary>Exécute l'édition demandée. Lève <see cref="Infrastructure.Http.ApiException"/> si les paramètres sont invalides.</summary>
    Task<ReportPayloadDto> GetReportAsync(ReportCode code, ReportQueryDto query, CancellationToken cancellationToken = default);

    /// <summary>Enregistre un export PDF (action sensible : audit + événement).</summary>
    Task RecordExportAsync(ReportCode code, CancellationToken cancellationToken = default);
}
