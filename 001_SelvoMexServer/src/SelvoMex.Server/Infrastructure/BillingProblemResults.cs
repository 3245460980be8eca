using SelvoMex.Services.Billing;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="BillingOperationResult{TValue}"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class BillingProblemResults
{
    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem<TValue>(BillingOperationResult<TValue> result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Conflict falls back to ERR-CON-01 when the service gives no code. Validation without a
        // code is a plain 400 with no body. Unlisted statuses become a bare 500.
        return result.Status switch
        {
            BillingOperationStatus.NotFound => TypedResults.NotFound(),
            BillingOperationStatus.Conflict => result.ErrorCode is not null
                ? ProblemResults.Create(409, result.ErrorCode)
                : ProblemResults.Create(409, "ERR-CON-01"),
            BillingOperationStatus.Validation => result.ErrorCode is not null
                ? ProblemResults.Create(400, result.ErrorCode)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
