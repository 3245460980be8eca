using SelvoMex.Services.Security;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Convertit un resultat d'operation sur les comptes en <see cref="IResult"/> *problem* lisible par le
/// client, le champ refuse porte en extension.
/// </summary>
public static class UserProblemResults
{
    /// <summary>Cle d'extension *problem details* portant le champ refuse.</summary>
    private const string FieldExtensionKey = "field";

    /// <summary>Convertit un resultat d'operation sur les comptes en reponse *problem details*.</summary>
    public static IResult ToProblem(UserOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The ValidationError arm that carries a code must precede the bare one, or no validation
        // error would keep its code. The field extension is written even when Field is null.
        // Forbidden discards any error code, and unlisted statuses give a bare 500.
        return result.Status switch
        {
            UserOperationStatus.NotFound => Results.NotFound(),
            UserOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            UserOperationStatus.ValidationError when result.ErrorCode is not null =>
                ProblemResults.Create(
                    StatusCodes.Status400BadRequest,
                    result.ErrorCode,
                    new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        [FieldExtensionKey] = result.Field,
                    }),
            UserOperationStatus.ValidationError => Results.BadRequest(),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
        };
    }
}
