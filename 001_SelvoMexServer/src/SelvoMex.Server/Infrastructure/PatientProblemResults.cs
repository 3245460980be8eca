/*
 * Maps a patient operation outcome to an HTTP result. NotFound gives a bare 404 and Forbidden the
 * shared access-denied problem. Conflict and Validation give a 409 or 400 problem with the
 * service's code, falling back to ERR-CON-01 for conflicts and to an empty 400 for validation.
 * Duplicate always yields 409 ERR-M01-13 with the candidate duplicates attached. Any other status
 * becomes a plain 500.
 */
using SelvoMex.Services.Patients;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="PatientOperationResult"/> u RFC 7807 odgovor sa ERR kodom.
/// </summary>
public static class PatientProblemResults
{
    /// <summary>Ekstenzija koja prenosi moguće duplikate u duplicate odgovoru.</summary>
    private const string DuplicatesExtensionKey = "duplicates";

    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem(PatientOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return result.Status switch
        {
            PatientOperationStatus.NotFound => TypedResults.NotFound(),
            PatientOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            PatientOperationStatus.Duplicate => Duplicate(result),
            PatientOperationStatus.Conflict => result.ErrorCode is not null
                ? ProblemResults.Create(409, result.ErrorCode)
                : ProblemResults.Create(409, "ERR-CON-01"),
            PatientOperationStatus.Validation => result.ErrorCode is not null
                ? ProblemResults.Create(400, result.ErrorCode)
                : TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    /// <summary>
    /// The result's ErrorCode is not used here; Duplicates goes into the "duplicates" extension as
    /// is, next to the errorCode that ProblemResults.Create adds.
    /// </summary>
    private static IResult Duplicate(PatientOperationResult result)
    {
        return ProblemResults.Create(
            409,
            "ERR-M01-13",
            new Dictionary<string, object>(StringComparer.Ordinal)
            {
                [DuplicatesExtensionKey] = result.Duplicates
            });
    }
}
