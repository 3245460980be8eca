/*
 * Turns an expense operation outcome into an HTTP result. Both public overloads null-check the
 * result and pass its status, error code and, for the generic result only, its error argument into
 * one private switch. NotFound gives a bare 404. Forbidden, Conflict and Validation become 403,
 * 409 or 400 problem responses carrying the service's code. Without a code they fall back to the
 * shared access-denied problem, a 409 with ERR-CON-01, or a bare 400. Any other status becomes a
 * plain 500.
 */
using SelvoMex.Services.Expenses;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="ExpenseOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class ExpenseProblemResults
{
    /// <summary>
    /// Extension key for the error argument; ProblemResults.Create adds errorCode to the same
    /// dictionary.
    /// </summary>
    private const string ErrorArgumentExtensionKey = "errorArgument";

    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(ExpenseOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The non-generic result has no error argument, so its problems never carry an
        // errorArgument extension.
        return ToProblem(result.Status, result.ErrorCode, errorArgument: null);
    }

    /// <summary>Vraća odgovarajući problem za rezultat sa parametrom greške, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem<TValue>(ExpenseOperationResult<TValue> result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The argument is forwarded as is; Create adds it only when it is non-null.
        return ToProblem(result.Status, result.ErrorCode, result.ErrorArgument);
    }

    private static IResult ToProblem(ExpenseOperationStatus status, string? errorCode, string? errorArgument)
    {
        // Example: Conflict with a null code gives 409 ERR-CON-01 with the argument dropped, while
        // Validation with a null code gives an empty 400 with no problem body.
        return status switch
        {
            ExpenseOperationStatus.NotFound => TypedResults.NotFound(),
            ExpenseOperationStatus.Forbidden => errorCode is not null
                ? Create(403, errorCode, errorArgument)
                : ProblemResults.AccessDenied(),
            ExpenseOperationStatus.Conflict => errorCode is not null
                ? Create(409, errorCode, errorArgument)
                : Create(409, "ERR-CON-01", errorArgument: null),
            ExpenseOperationStatus.Validation => errorCode is not null
                ? Create(400, errorCode, errorArgument)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    private static IResult Create(int statusCode, string errorCode, string? errorArgument)
    {
        // Only a non-null argument builds a dictionary here; otherwise ProblemResults.Create makes
        // its own, holding only errorCode.
        if (errorArgument is not null)
        {
            return ProblemResults.Create(
                statusCode,
                errorCode,
                new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    [ErrorArgumentExtensionKey] = errorArgument
                });
        }

        return ProblemResults.Create(statusCode, errorCode);
    }
}
