using SelvoMex.Services.Sms;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Convertit le resultat d'operation de SMS en <see cref="IResult"/> *problem* lisible par le client,
/// l'argument d'erreur porte en extension.
/// </summary>
public static class SmsProblemResults
{
    /// <summary>Cle d'extension *problem details* portant l'argument d'erreur.</summary>
    private const string ErrorArgumentExtensionKey = "errorArgument";

    /// <summary>Convertit le resultat d'operation de SMS en reponse *problem details*.</summary>
    public static IResult ToProblem(SmsOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return result.Status switch
        {
            SmsOperationStatus.NotFound => Results.NotFound(),
            SmsOperationStatus.Forbidden => result.ErrorCode is null
                ? ProblemResults.AccessDenied()
                : Create(StatusCodes.Status403Forbidden, result.ErrorCode, result.ErrorArgument),
            SmsOperationStatus.Conflict => result.ErrorCode is not null
                ? Create(StatusCodes.Status409Conflict, result.ErrorCode, result.ErrorArgument)
                : Create(StatusCodes.Status409Conflict, "ERR-CON-01", null),
            SmsOperationStatus.Invalid => result.ErrorCode is not null
                ? Create(StatusCodes.Status400BadRequest, result.ErrorCode, result.ErrorArgument)
                : Results.BadRequest(),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
        };
    }

    private static IResult Create(int statusCode, string errorCode, string? errorArgument)
    {
        if (errorArgument is not null)
        {
            return ProblemResults.Create(
                statusCode,
                errorCode,
                new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [ErrorArgumentExtensionKey] = errorArgument,
                });
        }

        return ProblemResults.Create(statusCode, errorCode);
    }
}
