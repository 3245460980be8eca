using SelvoMex.Services.Settings;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Convertit le resultat d'operation de reglages en <see cref="IResult"/> *problem* lisible par le client, la
/// cle refusee portee en extension.
/// </summary>
public static class SettingProblemResults
{
    /// <summary>Cle d'extension *problem details* portant la cle de reglage refusee.</summary>
    private const string FieldExtensionKey = "field";

    /// <summary>Convertit le resultat d'operation de reglages en reponse *problem details*.</summary>
    public static IResult ToProblem(SettingOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // The ValidationError arm that carries a code must stay ahead of the bare one, which then
        // only catches code-less errors as a plain 400. The field extension is written even when
        // SettingKey is null. Forbidden ignores any error code, and unlisted statuses end as a
        // bare 500.
        return result.Status switch
        {
            SettingOperationStatus.NotFound => Results.NotFound(),
            SettingOperationStatus.Forbidden => ProblemResults.AccessDenied(),
            SettingOperationStatus.ValidationError when result.ErrorCode is not null =>
                ProblemResults.Create(
                    StatusCodes.Status400BadRequest,
                    result.ErrorCode,
                    new Dictionary<string, object?>(StringComparer.Ordinal)
                    {
                        [FieldExtensionKey] = result.SettingKey,
                    }),
            SettingOperationStatus.ValidationError => Results.BadRequest(),
            _ => Results.StatusCode(StatusCodes.Status500InternalServerError),
        };
    }
}
