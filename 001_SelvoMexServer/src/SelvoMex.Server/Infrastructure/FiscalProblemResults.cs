using SelvoMex.Services.Fiscal;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Mapira <see cref="FiscalOperationResult{TValue}"/> u RFC 7807 odgovor sa detekovanim poljem.
/// </summary>
public static class FiscalProblemResults
{
    private const string FieldExtensionKey = "field";
    private const string ErrorArgumentExtensionKey = "errorArgument";

    /// <summary>Vraća odgovarajući problem za rezultat, ili ne-problem za uspjeh.</summary>
    public static IResult ToProblem<TValue>(FiscalOperationResult<TValue> result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Conflict and Validation with a code send both the field and errorArgument extensions.
        // Conflict without a code has no arm of its own and becomes a bare 500, like any unlisted
        // status.
        return result.Status switch
        {
            FiscalOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            FiscalOperationStatus.NotFound => TypedResults.NotFound(),
            FiscalOperationStatus.Conflict when result.ErrorCode is not null
                => ProblemResults.Create(409, result.ErrorCode, Extensions(result)),
            FiscalOperationStatus.Validation when result.ErrorCode is not null
                => ProblemResults.Create(400, result.ErrorCode, Extensions(result)),
            FiscalOperationStatus.Validation => TypedResults.BadRequest(),
            _ => TypedResults.StatusCode(StatusCodes.Status500InternalServerError)
        };
    }

    // Polje greške ide u `field`, a parametar greške u `errorArgument` ekstenziju.
    private static Dictionary<string, object> Extensions<TValue>(FiscalOperationResult<TValue> result)
        => new(StringComparer.Ordinal)
        {
            [FieldExtensionKey] = result.Field!,
            [ErrorArgumentExtensionKey] = result.ErrorArgument!
        };
}
