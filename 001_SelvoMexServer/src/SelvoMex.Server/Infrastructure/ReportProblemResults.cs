using SelvoMex.Services.Reports;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="ReportOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class ReportProblemResults
{
    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(ReportOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Forbidden defaults to ERR-M14-04, not the shared access-denied code. Unlisted statuses
        // here give 400 rather than 500.
        return result.Status switch
        {
            ReportOperationStatus.NotFound => TypedResults.NotFound(),
            ReportOperationStatus.Forbidden => ProblemResults.Create(403, result.ErrorCode ?? "ERR-M14-04"),
            ReportOperationStatus.Validation => result.ErrorCode is not null
                ? ProblemResults.Create(400, result.ErrorCode)
                : TypedResults.BadRequest(),
            _ => TypedResults.BadRequest()
        };
    }
}
