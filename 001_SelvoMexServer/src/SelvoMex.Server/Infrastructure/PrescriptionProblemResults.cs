using SelvoMex.Services.Prescriptions;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="PrescriptionOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class PrescriptionProblemResults
{
    /// <summary>Ekstenzija koja prenosi interaction alerts u conflict odgovoru.</summary>
    private const string AlertsExtensionKey = "alerts";

    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(PrescriptionOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // AllergyBlocked and Locked are both 409, each with its own default code when the service
        // gives none. Only AllergyBlocked sends the alerts. Invalid without a code is a plain 400,
        // and anything else is a bare 500.
        return result.Status switch
        {
            PrescriptionOperationStatus.NotFound => TypedResults.NotFound(),
            PrescriptionOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            PrescriptionOperationStatus.AllergyBlocked => ProblemResults.Create(
                409,
                result.ErrorCode ?? "ERR-M04-10",
                new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    [AlertsExtensionKey] = result.Alerts
                }),
            PrescriptionOperationStatus.Locked => ProblemResults.Create(409, result.ErrorCode ?? "ERR-M04-09"),
            PrescriptionOperationStatus.Invalid => result.ErrorCode is not null
                ? ProblemResults.Create(400, result.ErrorCode)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }
}
