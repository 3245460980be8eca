using System.CodeDom.Compiler;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client HTTP unique de l'application. Joint l'API locale sur localhost, y ajoute
/// automatiquement le jeton de session Bearer, desérialiseé le JSON en camelCase et traduit
/// chaque réponse en erreur en une exception exploitable par l'affichage : la clé du code
/// d'erreur ERR_xxx pour une erreur gérée, ou ERR_SYS_01 sinon (RF-20). Aucun raisonnement
/// métier n'est fait ici — il croisse entièrement côté serveur.
/// </summary>
public sealed partial class ApiClient : IDisposable
{
    /// <summary>
    /// Key raised when no HTTP response exists, either because the server could not be reached or
    /// because a transfer stalled. The status code is then 0.
    /// </summary>
    internal const string NetworkErrorKey = "ERR_NET_01";
    /// <summary>
    /// Fallback key for an error response whose body yields no usable code. It is also used when a
    /// success body deserializes to null.
    /// </summary>
    internal const string SystemErrorKey = "ERR_SYS_01";
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive matching. The same options are used
    /// for every request body and every response read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Délai d'inactivité maximal accordé au téléchargement d'un fichier binaire : il tue
    /// une réception bloquée sans tronquer un transfert encore en cours (chaque octet relâche la minuterie).
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(15);
    private readonly HttpClient _http;

    /// <summary>
    /// Client dédié aux téléchargements de fichiers, sans tampon de réponse : on inspecte les entêtes avant de
    /// lire du contenu.
    /// </summary>
    private readonly HttpClient _media;
    private readonly ISessionService _session;
    private readonly ILogger<ApiClient> _logger;

    public ApiClient(IConfiguration configuration, ISessionService session, ILogger<ApiClient> logger)
    {
        _session = session;
        _logger = logger;
        // Without a Server:BaseUrl setting, the client targets the loopback address on port 5199.
        // Relative routes given to the methods below resolve against this base.
        BaseAddress = new Uri(configuration["Server:BaseUrl"] ?? "http://127.0.0.1:5199");

        // Calls on this client buffer the full response, so the 15-second timeout caps the whole
        // exchange, headers and body together.
        _http = new HttpClient { BaseAddress = BaseAddress, Timeout = IdleTimeout };
        // This client has no timeout of its own. Only the per-call tokens in the file methods
        // limit how long a transfer may last.
        _media = new HttpClient { BaseAddress = BaseAddress, Timeout = Timeout.InfiniteTimeSpan };
    }

    public Uri BaseAddress { get; }

    /// <summary>
    /// Émet un GET et lit le corps JSON comme <typeparamref name="T" />. Voir
    /// <see cref="SendAsync" /> pour la traduction des erreurs.
    /// </summary>
    public async Task<T> GetAsync<T>(string route, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, route);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadContentAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// Émet un GET et renvoie <see langword="null" /> si le serveur répond 404 plutôt que de traiter
    /// l'absence de la ressource comme une erreur — utile pour une consultation optionnelle.
    /// </summary>
    public async Task<T?> GetOrNullAsync<T>(string route, CancellationToken cancellationToken = default)
        where T : class
    {
        using var request = CreateRequest(HttpMethod.Get, route);
        using var response = await SendAsync(request, cancellationToken);
        // The 404 check has to come before EnsureSuccessAsync, which would otherwise turn it into
        // an ApiException.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadContentAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// Le corps brut d'un GET à réponse binaire — un PDF proposé ici. Renvoie
    /// <see langword="null" /> sur 404, en miroir des autres accesseurs.
    /// </summary>
    public async Task<byte[]?> GetBytesOrNullAsync(string route, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, route);
        using var response = await SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        // Unlike GetFileOrNullAsync, the whole body is read here under the same 15-second cap as
        // any other call.
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Émet un POST multipart contenant un unique champ fichier, et lit la réponse comme <typeparamref name="TResponse" />.
    /// Le client ne raisonne pas sur le contenu du fichier : l'API le valide.
    /// </summary>
    public async Task<TResponse> PostFileAsync<TResponse>(
        string route, byte[] content, string fieldName, string fileName, string contentType,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, route);
        using var form = new MultipartFormDataContent();
        // Both file-upload overloads build the same form. It holds one part with the caller's
        // content type, named by fieldName and carrying fileName.
        using var body = new ByteArrayContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(body, fieldName, fileName);
        request.Content = form;

        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadContentAsync<TResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Émet un POST multipart d'un unique champ fichier, sans valeur de retour attendue (le serveur répond 204).
    /// </summary>
    public async Task PostFileAsync(
        string route, byte[] content, string fieldName, string fileName, string contentType,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, route);
        using var form = new MultipartFormDataContent();
        using var body = new ByteArrayContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        form.Add(body, fieldName, fileName);
        request.Content = form;
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Émet un POST de <paramref name="body" />, désérialisé ensuite comme
    /// <typeparamref name="TResponse" />.
    /// </summary>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(string route, TRequest body, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, route);
        // The body is serialized with the same Web options used to read responses, so field names
        // are camelCase in both directions.
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadContentAsync<TResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Émet un POST de <paramref name="body" />, sans valeur de retour attendue.
    /// </summary>
    public async Task PostAsync<TRequest>(string route, TRequest body, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, route);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Émet un POST sans corps et lit la réponse comme <typeparamref name="TResponse" />.
    /// </summary>
    public async Task<TResponse> PostAsync<TResponse>(string route, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, route);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadContentAsync<TResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Émet un POST sans corps, sans valeur de retour attendue.
    /// </summary>
    public async Task PostAsync(string route, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Post, route);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Émet un PUT de <paramref name="body" />, désérialisé ensuite comme
    /// <typeparamref name="TResponse" />.
    /// </summary>
    public async Task<TResponse> PutAsync<TRequest, TResponse>(string route, TRequest body, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, route);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadContentAsync<TResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Émet un PUT de <paramref name="body" />, sans valeur de retour attendue.
    /// </summary>
    public async Task PutAsync<TRequest>(string route, TRequest body, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Put, route);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Émet un DELETE, sans valeur de retour attendue.
    /// </summary>
    public async Task DeleteAsync(string route, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, route);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Émet un DELETE et lit le corps comme <typeparamref name="TResponse" />.
    /// </summary>
    public async Task<TResponse> DeleteAsync<TResponse>(string route, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Delete, route);
        using var response = await SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadContentAsync<TResponse>(response, cancellationToken);
    }

    public void Dispose()
    {
        // Both clients belong to this instance. Once it is disposed, neither can send another
        // request.
        _http.Dispose();
        _media.Dispose();
    }

    /// <summary>
    /// Émet un POST au corps binaire : un fichier envoyé sans empaquetage multipart.
    /// Le client ne raisonne pas sur le contenu : l'API le valide.
    /// </summary>
    public async Task<TResponse> PostFileStreamAsync<TResponse>(
        string route, Stream content, CancellationToken cancellationToken = default)
    {
        // The stream is handed to StreamContent and disposed along with it when the call ends, so
        // the caller cannot reuse it afterwards.
        ArgumentNullException.ThrowIfNull(content);

        using var request = CreateRequest(HttpMethod.Post, route);
        using var body = new StreamContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        request.Content = body;

        HttpResponseMessage response;
        try
        {
            // Only the caller's token limits this upload. A cancellation reaches the caller as
            // OperationCanceledException rather than as an ApiException.
            response = await _media.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            LogNetworkFailure(exception, route);
            throw new ApiException(0, NetworkErrorKey, innerException: exception);
        }

        // The response is disposed on every path, including when EnsureSuccessAsync throws.
        using (response)
        {
            await EnsureSuccessAsync(response, cancellationToken);
            return await ReadContentAsync<TResponse>(response, cancellationToken);
        }
    }

    /// <summary>
    /// Le corps brut d'un GET à réponse binaire — un PDF proposé ici. Renvoie
    /// <see langword="null" /> sur 404, en miroir des autres accesseurs.
    /// </summary>
    public async Task<byte[]?> GetFileOrNullAsync(string route, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, route);

        // Le délai d'inactivité ne couvre que l'attente des entêtes : un fichier gros ou envoyé au compte-gouttes peut
        // durer plus longtemps, et un client global plafonné le tuerait sans distinction, à mi-transfert. Les entêtes
        // arrivant en mode différé, le contenu reste un flux lu un morceau à la fois — et le délai d'inactivité porte
        // alors sur chaque lecture : le fichier peut être gros, mais un transfert bloqué court, lui, est coupé. Une
        // source externe d'annulation évite de passer par le délai propre au client.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This window covers only the wait for headers. Each body read below gets its own fresh
        // 15-second window.
        idle.CancelAfter(IdleTimeout);
        HttpResponseMessage response;
        try
        {
            response = await _media.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token);
        }
        catch (HttpRequestException exception)
        {
            LogNetworkFailure(exception, route);
            throw new ApiException(0, NetworkErrorKey, innerException: exception);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            LogNetworkFailure(exception, route);
            throw new ApiException(0, NetworkErrorKey, innerException: exception);
        }

        using (response)
        {
            // An absent file returns null here instead of reaching EnsureSuccessAsync and
            // throwing.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            // With ResponseHeadersRead the error body is still unread at this point.
            // EnsureSuccessAsync reads it under the caller's token only, without the idle limit.
            await EnsureSuccessAsync(response, cancellationToken);

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var buffer = new MemoryStream();
            // Chunks are 81,920 bytes. A 1 MB file (1,048,576 bytes) takes 13 reads plus a final
            // read that returns 0, and each read is allowed 15 seconds of silence.
            var block = new byte[81920];
            while (true)
            {
                int read;
                // A new linked source per read restarts the 15-second window. Only a gap with no
                // data ends the transfer; total duration does not.
                using (var chunk = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    chunk.CancelAfter(IdleTimeout);
                    try
                    {
                        read = await source.ReadAsync(block, chunk.Token);
                    }
                    catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        LogNetworkFailure(exception, route);
                        throw new ApiException(0, NetworkErrorKey, innerException: exception);
                    }
                }

                // ReadAsync returns 0 only at the end of the stream, so this is the sole exit from
                // the loop.
                if (read == 0)
                {
                    break;
                }

                buffer.Write(block, 0, read);
            }

            // The whole file is held in memory, so memory use grows with the file's size.
            return buffer.ToArray();
        }
    }

    /// <summary>
    /// The token is read again for each request, so a login or logout takes effect on the next call
    /// without rebuilding the client. When the session has no token, no Authorization header is
    /// sent.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string route)
    {
        var request = new HttpRequestMessage(method, route);
        var token = _session.Token;
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    /// <summary>
    /// Every call except the two streaming file methods goes through here. A failure is therefore
    /// either an ApiException or a cancellation raised by the caller.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseContentRead charge la réponse complète avant de rendre la main, ce qui rattrape une erreur API dans la bonne exception même si le flux est partiellement lu.
            return await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            // Serveur injoignable (il vient de tomber). L'annulation du jeton appelant reste propagée plus bas.
            LogNetworkFailure(exception, request.RequestUri?.AbsolutePath);
            throw new ApiException(0, NetworkErrorKey, innerException: exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Délai du client HTTP expiré, et non annulation demandée par l'appelant.
            LogNetworkFailure(exception, request.RequestUri?.AbsolutePath);
            throw new ApiException(0, NetworkErrorKey, innerException: exception);
        }
    }

    private static async Task<T> ReadContentAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var result = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
        // A body that deserializes to null is not passed back as null. It raises ERR_SYS_01
        // carrying the success status code.
        return result ?? throw new ApiException((int)response.StatusCode, SystemErrorKey);
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var statusCode = (int)response.StatusCode;
        // These defaults stand when the body is not JSON or carries none of the expected fields.
        var errorKey = SystemErrorKey;
        int? retryAfterSeconds = null;
        string? field = null;
        string? errorArgument = null;
        string? errorArgument2 = null;
        try
        {
            var raw = await response.Content.ReadAsStringAsync(cancellationToken);
            // Only JsonException is caught below. A non-JSON body keeps the defaults, while any
            // other failure during reading propagates.
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;

            // L'API renvoie la clé du code d'erreur brute (ERR_TRN_01). Sur le fil les codes utilisent des tirets
            // comme séparateurs, un convention RFC 7807 qui interdit `_`. On les repasse donc en tirets bas ici,
            // à l'unique endroit où la forme voie logique est requise : le fichier Resources.resx et ses libellés.
            string? wireErrorCode =
                root.TryGetProperty("errorCode", out var code) && code.ValueKind == JsonValueKind.String
                    ? code.GetString()
                    : root.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String
                        ? title.GetString()
                        : null;

            // errorCode takes precedence over title. Every hyphen is replaced, not only the first
            // one.
            if (!string.IsNullOrEmpty(wireErrorCode))
            {
                errorKey = wireErrorCode.Replace('-', '_');
            }

            if (root.TryGetProperty("retryAfterSeconds", out var retry)
                && retry.ValueKind == JsonValueKind.Number)
            {
                retryAfterSeconds = retry.GetInt32();
            }

            // Nom de la zone en cause, à mettre en valeur sur le formulaire affiché.
            if (root.TryGetProperty("field", out var fieldValue) && fieldValue.ValueKind == JsonValueKind.String)
            {
                field = fieldValue.GetString();
            }

            // Contexte du message d'erreur   p. ex. le jugement reçu par un refus de règlement.
            if (root.TryGetProperty("errorArgument", out var argument) && argument.ValueKind == JsonValueKind.String)
            {
                errorArgument = argument.GetString();
            }

            if (root.TryGetProperty("errorArgument2", out var argument2) && argument2.ValueKind == JsonValueKind.String)
            {
                errorArgument2 = argument2.GetString();
            }
        }
        catch (JsonException)
        {
            // Corps non JSON : on conserve l'ERR_SYS_01 par défaut (RF-20).
        }

        // API errors are logged at Debug level, whereas an unreachable server is logged as a
        // Warning.
        LogApiError(statusCode, errorKey);
        throw new ApiException(statusCode, errorKey, retryAfterSeconds, field: field,
            errorArgument: errorArgument, errorArgument2: errorArgument2);
    }

    /// <summary>
    /// Un appel API n'a pas pu atteindre le serveur   il vient de tomber, parfois en pleine opération. L'application
    /// tient le coup : l'opérateur reprend dès la remontée (NFR-19).
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Appel API en echec reseau sur {Route} (ERR_NET_01)")]
    private partial void LogNetworkFailure(Exception exception, string? route);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Reponse API {StatusCode} avec code {ErrorKey}")]
    private partial void LogApiError(int statusCode, string errorKey);
}

/// <summary>
/// Message holds the error key itself. StatusCode is 0 for network failures and the HTTP status
/// otherwise.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string errorCode, int? retryAfterSeconds = null, Exception? innerException = null, string? field = null, string? errorArgument = null, string? errorArgument2 = null)
        : base(errorCode, innerException)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        RetryAfterSeconds = retryAfterSeconds;
        Field = field;
        ErrorArgument = errorArgument;
        ErrorArgument2 = errorArgument2;
    }

    public int StatusCode { get; }
    public string ErrorCode { get; }
    public int? RetryAfterSeconds { get; }

    /// <summary>
    /// Le nom de la zone du formulaire en cause   fourni par une erreur 400 de validation, ignoré sinon.
    /// </summary>
    public string? Field { get; }

    /// <summary>
    /// Le contexte accompagnant le message d'erreur   fourni par une erreur 400 de validation quand le message reçu contient des paramètres.
    /// </summary>
    public string? ErrorArgument { get; }

    /// <summary>
    /// Second context value for the message. It is null when the response did not carry
    /// errorArgument2.
    /// </summary>
    public string? ErrorArgument2 { get; }
}
