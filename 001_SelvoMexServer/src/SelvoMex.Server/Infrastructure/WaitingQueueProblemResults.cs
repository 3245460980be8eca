using SelvoMex.Services.WaitingQueue;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Resultat de salle d'attente converti **une seule fois** en probleme de reponse, sans exposer le type
/// d'exception serveur au client.
/// </summary>
public static class WaitingQueueProblemResults
{
    /// <summary>
    /// Convertit un resultat d'operation de salle d'attente en reponse *problem details*, avec les codes
    /// d'erreur portes par le resultat.
    /// </summary>
    public static IResult ToProblem(WaitingQueueOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // No error argument is carried here: even with a code, the conflict and validation
        // problems have no extensions. A code-less Conflict still gets ERR-CON-01, and a code-less
        // ValidationError is a bare 400. Forbidden ignores any code.
        return result.Status switch
        {
            WaitingQueueOperationStatus.NotFound => Results.NotFound(),
            WaitingQueueOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            WaitingQueueOperationStatus.Conflict => result.ErrorCode is not null
                ? ProblemResults.Create(StatusCodes.Status409Conflict, result.ErrorCode)
                : ProblemResults.Create(
                    StatusCodes.Status409Conflict,
                    "ERR-CON-01"),
            WaitingQueueOperationStatus.ValidationError => result.ErrorCode is not null
                ? ProblemResults.Create(StatusCodes.Status400BadRequest, result.ErrorCode)
                : Results.BadRequest(),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
        };
    }
}
