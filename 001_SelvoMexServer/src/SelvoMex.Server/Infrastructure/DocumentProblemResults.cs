using SelvoMex.Services.Documents;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="DocumentOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class DocumentProblemResults
{
    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(DocumentOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Only Invalid carries a service code, as a 400, and without one it is a plain 400. There
        // is no conflict arm, so any other status becomes a bare 500.
        return result.Status switch
        {
            DocumentOperationStatus.NotFound => TypedResults.NotFound(),
            DocumentOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            DocumentOperationStatus.Invalid => result.ErrorCode is not null
                ? ProblemResults.Create(400, result.ErrorCode)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
