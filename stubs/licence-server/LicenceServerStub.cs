// Stand-in for the online licence server that OnlineActivationClient (004, Licensing) calls, on
// 127.0.0.1. It grants nothing: POST activate {productKey, fingerprint} gets 403 with a message
// (400 when the body lacks them), POST verify {serial, fingerprint} gets 410 (no licence was
// activated here). It keeps the requests it received.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace SelvoMex.Stubs.LicenceServer;

/// <summary>Le serveur de licences en ligne, sur 127.0.0.1 : il refuse toute activation et toute verification.</summary>
public sealed class LicenceServerStub : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentQueue<LicenceRequest> _requests = new();

    private LicenceServerStub(WebApplication app) => _app = app;

    /// <summary>Adresse a donner a <c>Licensing:ActivationUrl</c> ; la verification est a cote (<c>verify</c>).</summary>
    public Uri ActivationUrl { get; private set; } = null!;

    /// <summary>Les requetes recues, dans l'ordre d'arrivee.</summary>
    public IReadOnlyList<LicenceRequest> Requests => [.. _requests];

    /// <summary>Demarre le serveur sur 127.0.0.1:<paramref name="port"/> (0 : un port libre).</summary>
    public static async Task<LicenceServerStub> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var stub = new LicenceServerStub(app);
        app.MapPost("/activate", (HttpRequest request) => stub.AnswerAsync(request, "productKey",
            key => Results.Problem(statusCode: StatusCodes.Status403Forbidden, title: "Activation refusee",
                detail: $"La cle produit {key} n'ouvre aucune licence sur ce serveur.")));
        app.MapPost("/verify", (HttpRequest request) => stub.AnswerAsync(request, "serial",
            serial => Results.Problem(statusCode: StatusCodes.Status410Gone, title: "Licence inconnue",
                detail: $"La licence {serial} n'a pas ete activee sur ce serveur.")));
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First();
        stub.ActivationUrl = new Uri(address.TrimEnd('/') + "/activate");
        return stub;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Lit <c>{field, fingerprint}</c>, garde la requete et rend le refus ; 400 si le corps ne les porte pas.</summary>
    private async Task<IResult> AnswerAsync(HttpRequest request, string field, Func<string, IResult> refuse)
    {
        string? value = null, fingerprint = null;
        try
        {
            using var body = await JsonDocument.ParseAsync(request.Body, cancellationToken: request.HttpContext.RequestAborted);
            if (body.RootElement.ValueKind == JsonValueKind.Object)
            {
                value = body.RootElement.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                fingerprint = body.RootElement.TryGetProperty("fingerprint", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
            }
        }
        catch (JsonException)
        {
        }

        _requests.Enqueue(new LicenceRequest(request.Path, value, fingerprint));
        return string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(fingerprint)
            ? Results.Problem(statusCode: StatusCodes.Status400BadRequest, title: "Requete incomplete",
                detail: $"Le corps doit porter {field} et fingerprint.")
            : refuse(value);
    }
}
