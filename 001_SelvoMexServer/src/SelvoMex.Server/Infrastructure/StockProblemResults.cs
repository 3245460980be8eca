using SelvoMex.Services.Stock;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Convertit un resultat d'operation de stock en <see cref="IResult"/> *problem* lisible par le client : le
/// detail du motif passe par l'argument d'erreur.
/// </summary>
public static class StockProblemResults
{
    /// <summary>Cle d'extension *problem details* portant l'argument d'erreur.</summary>
    private const string ErrorArgumentExtensionKey = "errorArgument";

    /// <summary>
    /// Convertit un resultat d'operation de stock **sans valeur** en reponse *problem details*.
    /// </summary>
    public static IResult ToProblem(StockOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A result without a value has no argument, so its problem never holds the errorArgument
        // extension.
        return ToProblem(result.Status, result.ErrorCode, errorArgument: null);
    }

    /// <summary>
    /// Convertit un resultat d'operation de stock **a valeur** en reponse *problem details*, avec son argument
    /// d'erreur eventuel.
    /// </summary>
    public static IResult ToProblem<TValue>(StockOperationResult<TValue> result)
    {
        ArgumentNullException.ThrowIfNull(result);

        return ToProblem(
            result.Status,
            result.ErrorCode,
            result.ErrorArgument);
    }

    private static IResult ToProblem(
        StockOperationStatus status,
        string? errorCode,
        string? errorArgument)
    {
        // NotFound is a bare 404 whatever the code. Forbidden uses its own code when present,
        // otherwise the generic access-denied problem. A code-less Conflict becomes ERR-CON-01
        // with no argument. A code-less ValidationError is a bare 400, and any other status a bare
        // 500.
        return status switch
        {
            StockOperationStatus.NotFound => Results.NotFound(),
            StockOperationStatus.Forbidden => errorCode is null
                ? ProblemResults.AccessDenied()
                : Create(StatusCodes.Status403Forbidden, errorCode, errorArgument),
            StockOperationStatus.Conflict => errorCode is not null
                ? Create(StatusCodes.Status409Conflict, errorCode, errorArgument)
                : Create(StatusCodes.Status409Conflict, "ERR-CON-01", null),
            StockOperationStatus.ValidationError => errorCode is not null
                ? Create(StatusCodes.Status400BadRequest, errorCode, errorArgument)
                : Results.BadRequest(),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
        };
    }

    private static IResult Create(
        int statusCode,
        string errorCode,
        string? errorArgument)
    {
        // Without an argument no extensions dictionary is built, so the key is absent rather than
        // sent as null.
        if (errorArgument is null)
        {
            return ProblemResults.Create(statusCode, errorCode);
        }

        var extensions = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [ErrorArgumentExtensionKey] = errorArgument,
        };

        return ProblemResults.Create(statusCode, errorCode, extensions);
    }
}
