using SelvoMex.Services.Appointments;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="AppointmentOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class AppointmentProblemResults
{
    /// <summary>Ekstenzija koja prenosi konflikt termine u kolizionom odgovoru.</summary>
    private const string ConflictsExtensionKey = "conflicts";

    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(AppointmentOperationResult result)
    {
        // A conflict with its own code also sends the clashing appointments under the "conflicts"
        // key. Without a code, only the generic ERR-CON-01 goes out, with no list.
        ArgumentNullException.ThrowIfNull(result);

        // Validation without a code is a plain 400 with no problem body. Any status not listed
        // here, success included, becomes a bare 500.
        return result.Status switch
        {
            AppointmentOperationStatus.NotFound => TypedResults.NotFound(),
            AppointmentOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            AppointmentOperationStatus.Conflict when result.ErrorCode is not null => ProblemResults.Create(
                409,
                result.ErrorCode,
                new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    [ConflictsExtensionKey] = result.Conflicts
                }),
            AppointmentOperationStatus.Conflict => ProblemResults.Create(409, "ERR-CON-01"),
            AppointmentOperationStatus.Validation => result.ErrorCode is not null
                ? ProblemResults.Create(400, result.ErrorCode)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
