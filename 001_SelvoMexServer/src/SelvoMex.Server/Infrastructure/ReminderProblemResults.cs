using SelvoMex.Services.Reminders;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="ReminderOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class ReminderProblemResults
{
    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(ReminderOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Forbidden prefers the service's own code over the shared access-denied one. There is no
        // conflict arm, so other statuses become a bare 500.
        return result.Status switch
        {
            ReminderOperationStatus.NotFound => TypedResults.NotFound(),
            ReminderOperationStatus.Forbidden => result.ErrorCode is not null
                ? ProblemResults.Create(403, result.ErrorCode)
                : ProblemResults.AccessDenied(),
            ReminderOperationStatus.Validation => result.ErrorCode is not null
                ? ProblemResults.Create(400, result.ErrorCode)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
