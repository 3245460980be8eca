using SelvoMex.Services.WorkOrders;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Resultat de facturation converti **une seule fois** en probleme de reponse : les routes couvrent les
/// **memes quatre statuts** d'operation et ne divergent que par leurs arguments d'erreur.
/// </summary>
public static class WorkOrderProblemResults
{
    /// <summary>Cle d'extension *problem details* portant l'<em>errorArgument</em>.</summary>
    private const string ErrorArgumentExtensionKey = "errorArgument";
    /// <summary>
    /// Cle d'extension *problem details* portant le second argument d'erreur.
    /// </summary>
    private const string SecondErrorArgumentExtensionKey = "errorArgument2";

    /// <summary>
    /// Convertit un resultat d'operation de facturation **sans valeur** en reponse *problem details*.
    /// </summary>
    public static IResult ToProblem(WorkOrderOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A result without a value carries neither argument, so no extension is ever added on this
        // path.
        return ToProblem(result.Status, result.ErrorCode, errorArgument: null, errorArgument2: null);
    }

    /// <summary>
    /// Convertit un resultat d'operation de facturation **a valeur** en reponse *problem details*, avec ses
    /// deux arguments d'erreur eventuels.
    /// </summary>
    public static IResult ToProblem<TValue>(WorkOrderOperationResult<TValue> result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return ToProblem(
            result.Status,
            result.ErrorCode,
            result.ErrorArgument,
            result.ErrorArgument2);
    }

    private static IResult ToProblem(
        WorkOrderOperationStatus status,
        string? errorCode,
        string? errorArgument,
        string? errorArgument2)
    {
        // NotFound is a bare 404 whatever the code. Forbidden without a code is the generic
        // access-denied problem. A code-less Conflict gets ERR-CON-01 and drops both arguments. A
        // code-less ValidationError is a bare 400, and other statuses a bare 500.
        return status switch
        {
            WorkOrderOperationStatus.NotFound => Results.NotFound(),
            WorkOrderOperationStatus.Forbidden => errorCode is null
                ? ProblemResults.AccessDenied()
                : Create(StatusCodes.Status403Forbidden, errorCode, errorArgument, errorArgument2),
            WorkOrderOperationStatus.Conflict => errorCode is not null
                ? Create(StatusCodes.Status409Conflict, errorCode, errorArgument, errorArgument2)
                : Create(StatusCodes.Status409Conflict, "ERR-CON-01", null, null),
            WorkOrderOperationStatus.ValidationError => errorCode is not null
                ? Create(StatusCodes.Status400BadRequest, errorCode, errorArgument, errorArgument2)
                : Results.BadRequest(),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
        };
    }

    private static IResult Create(
        int statusCode,
        string errorCode,
        string? errorArgument,
        string? errorArgument2)
    {
        // The second argument is only looked at when the first exists. A second argument on its
        // own is dropped, so the client never sees errorArgument2 without errorArgument.
        if (errorArgument is null)
        {
            return ProblemResults.Create(statusCode, errorCode);
        }

        // Le second argument transite dans « extensions », jamais dans le titre.
        var extensions = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [ErrorArgumentExtensionKey] = errorArgument,
        };
        // The second key is added only when set, so a missing value is absent rather than null.
        // For example, ("A", null) yields only errorArgument, while ("A", "B") yields both keys.
        if (errorArgument2 is not null)
        {
            extensions[SecondErrorArgumentExtensionKey] = errorArgument2;
        }

        return ProblemResults.Create(statusCode, errorCode, extensions);
    }
}
