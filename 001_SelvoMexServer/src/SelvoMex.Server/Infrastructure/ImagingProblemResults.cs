/*
 * Maps an imaging operation outcome to an HTTP result. Both public entry points reject a null
 * result, then reduce it to status, error code and optional error argument; only the generic
 * overload supplies an argument. One private switch chooses the response: 404 for NotFound, and
 * 403, 409 or 400 problems for Forbidden, Conflict and Validation when a code exists. Otherwise it
 * uses the access-denied problem, 409 ERR-CON-01, or an empty 400. Unlisted statuses yield a plain
 * 500.
 */
using SelvoMex.Services.Imaging;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="ImagingOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class ImagingProblemResults
{
    /// <summary>
    /// Name of the problem extension that holds the error argument.
    /// </summary>
    private const string ErrorArgumentExtensionKey = "errorArgument";

    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(ImagingOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A null argument here means the problem gets only the errorCode extension.
        return ToProblem(result.Status, result.ErrorCode, errorArgument: null);
    }

    /// <summary>Vraća odgovarajući problem za rezultat sa parametrom greške, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem<TValue>(ImagingOperationResult<TValue> result)
    {
        // Null results throw before any status is read.
        ArgumentNullException.ThrowIfNull(result);

        return ToProblem(result.Status, result.ErrorCode, result.ErrorArgument);
    }

    private static IResult ToProblem(ImagingOperationStatus status, string? errorCode, string? errorArgument)
    {
        // Example: Forbidden with code null returns the shared 403 access-denied problem, not a
        // 403 built from the argument.
        return status switch
        {
            ImagingOperationStatus.NotFound => TypedResults.NotFound(),
            ImagingOperationStatus.Forbidden => errorCode is not null
                ? Create(403, errorCode, errorArgument)
                : ProblemResults.AccessDenied(),
            ImagingOperationStatus.Conflict => errorCode is not null
                ? Create(409, errorCode, errorArgument)
                : Create(409, "ERR-CON-01", errorArgument: null),
            ImagingOperationStatus.Validation => errorCode is not null
                ? Create(400, errorCode, errorArgument)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    private static IResult Create(int statusCode, string errorCode, string? errorArgument)
    {
        // With no argument, ProblemResults.Create creates its own extension map.
        if (errorArgument is null)
        {
            return ProblemResults.Create(statusCode, errorCode);
        }

        // Ordinal keys; errorCode is added to this same map by ProblemResults.Create.
        Dictionary<string, object> extensions = new(StringComparer.Ordinal)
        {
            [ErrorArgumentExtensionKey] = errorArgument
        };
        return ProblemResults.Create(statusCode, errorCode, extensions);
    }
}
