using Microsoft.AspNetCore.Diagnostics;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Rattrape toute exception non geree et repond en <em>problem details</em> avec le code interne
/// <c>ERR-SYS-01</c> : meme en panne, le poste recoit un code stable, qu'il traduit lui-meme. Le detail
/// (chemin, type, pile) reste au journal du serveur, jamais dans la reponse.
/// </summary>
public sealed partial class UnhandledExceptionHandler : IExceptionHandler
{
    /// <summary>Journal de supervision du serveur, ou le detail de l'exception est consigne.</summary>
    private readonly ILogger<UnhandledExceptionHandler> _logger;

    /// <param name="logger">Le journal de supervision du serveur.</param>
    public UnhandledExceptionHandler(ILogger<UnhandledExceptionHandler> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async ValueTask<bool> TryHandleAsync(
        HttpContext httpContext,
        Exception exception,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        // This is logged before the HasStarted check so the exception reaches the log even when no
        // response can be written. A null path is logged as "/".
        LogUnhandled(httpContext.Request.Method, httpContext.Request.Path.Value ?? "/", exception);

        // Once the response has started, its status can no longer change. Returning false leaves
        // the exception to any next handler or to the default pipeline.
        if (httpContext.Response.HasStarted)
        {
            return false;
        }

        // Le serveur livre le code SYS, le poste le traduit.
        await ProblemResults.Create(
                StatusCodes.Status500InternalServerError,
                "ERR-SYS-01")
            .ExecuteAsync(httpContext)
            .ConfigureAwait(false);
        return true;
    }

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Exception non rattrapee sur {Method} {Path} — reponse ERR-SYS-01")]
    private partial void LogUnhandled(string method, string path, Exception exception);
}
