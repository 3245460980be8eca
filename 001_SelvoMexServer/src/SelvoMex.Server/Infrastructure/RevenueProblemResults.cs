using SelvoMex.Services.Revenues;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Resultat d'encaissement converti **une seule fois** en probleme de reponse : les routes d'encaissement
/// couvrent les **memes quatre statuts** d'operation et ne divergent que par leur argument d'erreur eventuel.
/// </summary>
public static class RevenueProblemResults
{
    /// <summary>Cle d'extension *problem details* portant l'<em>errorArgument</em>.</summary>
    private const string ErrorArgumentExtensionKey = "errorArgument";

    /// <summary>
    /// Convertit un resultat d'operation d'encaissement **sans valeur** en reponse *problem details*.
    /// </summary>
    public static IResult ToProblem(RevenueOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A result without a value has no argument, so the errorArgument extension never appears
        // on this path.
        return ToProblem(result.Status, result.ErrorCode, errorArgument: null);
    }

    /// <summary>
    /// Convertit un resultat d'operation d'encaissement **a valeur** en reponse *problem details*, avec son
    /// argument d'erreur eventuel.
    /// </summary>
    public static IResult ToProblem<TValue>(RevenueOperationResult<TValue> result)
    {
        ArgumentNullException.ThrowIfNull(result);
        return ToProblem(result.Status, result.ErrorCode, result.ErrorArgument);
    }

    private static IResult ToProblem(
        RevenueOperationStatus status,
        string? errorCode,
        string? errorArgument)
    {
        // NotFound is a bare 404 even when a code is present. Forbidden without a code falls back
        // to the generic access-denied problem. A Conflict without a code still gets ERR-CON-01,
        // so the client always has a code to translate. A ValidationError without a code is a bare
        // 400. Any status not listed becomes a bare 500.
        return status switch
        {
            RevenueOperationStatus.NotFound => Results.NotFound(),
            RevenueOperationStatus.Forbidden => errorCode is null
                ? ProblemResults.AccessDenied()
                : Create(StatusCodes.Status403Forbidden, errorCode, errorArgument),
            RevenueOperationStatus.Conflict => errorCode is not null
                ? Create(StatusCodes.Status409Conflict, errorCode, errorArgument)
                : Create(StatusCodes.Status409Conflict, "ERR-CON-01", null),
            RevenueOperationStatus.ValidationError => errorCode is not null
                ? Create(StatusCodes.Status400BadRequest, errorCode, errorArgument)
                : Results.BadRequest(),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
        };
    }

    private static IResult Create(int statusCode, string errorCode, string? errorArgument)
    {
        // The extension is added only when an argument exists, so the client finds the key absent
        // rather than null.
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
