using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Licensing;

/// <summary>
/// Client HTTP du serveur de licences (§7.3), à l'adresse <see cref="LicensingOptions.ActivationUrl"/> :
/// échange une clé produit contre un jeton signé (POST sur l'adresse d'activation) et vérifie une
/// licence installée (POST sur <c>verify</c>, à côté de l'adresse d'activation).
/// </summary>
public sealed partial class OnlineActivationClient
{
    private const string VerifyPath = "verify";

    private readonly HttpClient _httpClient;
    private readonly LicensingOptions _options;
    private readonly ILogger<OnlineActivationClient> _logger;

    public OnlineActivationClient(HttpClient httpClient, LicensingOptions options, ILogger<OnlineActivationClient> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClient = httpClient;
        _options = options;
        _logger = logger;
        _httpClient.Timeout = TimeSpan.FromSeconds(options.ActivationTimeoutSeconds);
    }

    /// <summary>
    /// Échange la clé produit contre un jeton lié à cette machine. <c>Answered</c> est faux si le serveur
    /// n'a pas répondu de façon définitive (adresse absente, réseau, délai, 5xx) ; <c>Token</c> est nul
    /// si le serveur a refusé.
    /// </summary>
    public async Task<(bool Answered, string? Token)> ActivateAsync(
        string productKey,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        if (ActivationUri() is not { } uri)
        {
            return (false, null);
        }

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(
                uri, new { productKey, fingerprint }, cancellationToken);
            if (!IsDefinitive(response.StatusCode))
            {
                LogNoAnswer((int)response.StatusCode);
                return (false, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                LogRefused((int)response.StatusCode);
                return (true, null);
            }

            using var body = await JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);
            return body.RootElement.ValueKind == JsonValueKind.Object
                   && body.RootElement.TryGetProperty("token", out var token)
                   && token.ValueKind == JsonValueKind.String
                ? (true, token.GetString())
                : (true, null);
        }
        catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
        {
            LogUnreachable(ex);
            return (false, null);
        }
    }

    /// <summary>Vérifie auprès du serveur que la licence <paramref name="serial"/> est toujours active.</summary>
    public async Task<RemoteLicenseVerdict> VerifyAsync(
        string serial,
        string fingerprint,
        CancellationToken cancellationToken = default)
    {
        if (ActivationUri() is not { } uri)
        {
            return RemoteLicenseVerdict.NoAnswer;
        }

        try
        {
            using var response = await _httpClient.PostAsJsonAsync(
                new Uri(uri, VerifyPath), new { serial, fingerprint }, cancellationToken);
            return response.StatusCode == HttpStatusCode.Gone ? RemoteLicenseVerdict.Disabled
                : response.IsSuccessStatusCode ? RemoteLicenseVerdict.Active
                : RemoteLicenseVerdict.NoAnswer;
        }
        catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
        {
            LogUnreachable(ex);
            return RemoteLicenseVerdict.NoAnswer;
        }
    }

    private Uri? ActivationUri() =>
        Uri.TryCreate(_options.ActivationUrl, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>Une réponse définitive : succès ou refus (4xx hors délai et saturation).</summary>
    private static bool IsDefinitive(HttpStatusCode status) =>
        (int)status < 500 && status is not (HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests);

    private static bool IsNoAnswer(Exception ex, CancellationToken cancellationToken) =>
        ex is HttpRequestException or JsonException
        || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested);

    [LoggerMessage(6760, LogLevel.Warning, "Serveur de licences injoignable")]
    private partial void LogUnreachable(Exception exception);

    [LoggerMessage(6761, LogLevel.Warning, "Serveur de licences sans reponse definitive (HTTP {StatusCode})")]
    private partial void LogNoAnswer(int statusCode);

    [LoggerMessage(6762, LogLevel.Information, "Activation en ligne refusee par le serveur (HTTP {StatusCode})")]
    private partial void LogRefused(int statusCode);
}
