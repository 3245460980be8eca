// Stand-in for the HTTP SMS gateway that HttpGatewayProvider (007_SelvoMexSms) calls: it takes
// messages (POST messages {to, text, sender}), keeps them, debits their segments from a credit
// balance, and answers their status (GET messages/{id}), its own status (GET status) and the
// balance (GET balance -> {balance}). With an API key it refuses requests without its Bearer header.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SelvoMex.Stubs.SmsGateway;

/// <summary>
/// La passerelle SMS HTTP, sur 127.0.0.1 : elle prend les messages, les garde, facture leurs segments
/// sur son solde et repond sur leur etat, son etat et son solde.
/// </summary>
public sealed partial class SmsGatewayStub : IAsyncDisposable
{
    /// <summary>Caracteres de l'alphabet GSM 7 bits (table de base) ; les autres passent le SMS en UCS-2.</summary>
    private const string Gsm7Basic =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?"
        + "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>Caracteres de l'extension GSM 7 bits : deux septets chacun.</summary>
    private const string Gsm7Extension = "^{}\\[~]|€\f";

    private readonly ConcurrentDictionary<string, GatewayMessage> _messages = new();
    private readonly Lock _balanceLock = new();
    private readonly WebApplication _app;
    private readonly string? _apiKey;
    private readonly decimal _pricePerSegment;
    private decimal _balance;
    private int _lastId;

    private SmsGatewayStub(WebApplication app, decimal balance, decimal pricePerSegment, string? apiKey)
    {
        _app = app;
        _balance = balance;
        _pricePerSegment = pricePerSegment;
        _apiKey = apiKey;
    }

    /// <summary>Adresse de base a donner a <c>Sms:GatewayBaseAddress</c> (terminee par <c>/</c>).</summary>
    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>Les messages pris, dans l'ordre d'arrivee.</summary>
    public IReadOnlyList<GatewayMessage> Messages =>
        _messages.Values.OrderBy(m => int.Parse(m.Id, CultureInfo.InvariantCulture)).ToList();

    /// <summary>Le credit restant, en dinars.</summary>
    public decimal Balance
    {
        get
        {
            lock (_balanceLock)
            {
                return _balance;
            }
        }
    }

    /// <summary>
    /// Demarre la passerelle sur <paramref name="url"/> (port 0 : un port libre), avec un credit de
    /// <paramref name="balance"/> DA, au prix de <paramref name="pricePerSegment"/> DA le segment.
    /// </summary>
    public static async Task<SmsGatewayStub> StartAsync(
        string url = "http://127.0.0.1:0",
        decimal balance = 1000m,
        decimal pricePerSegment = 5m,
        string? apiKey = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var stub = new SmsGatewayStub(app, balance, pricePerSegment, string.IsNullOrEmpty(apiKey) ? null : apiKey);
        stub.Map(app);
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Urls.First();
        stub.BaseAddress = new Uri(address.TrimEnd('/') + "/");
        return stub;
    }

    /// <summary>Attend l'arret de la passerelle (Ctrl-C ou SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>Nombre de segments d'un texte : GSM 7 bits (160, ou 153 concatenes), sinon UCS-2 (70, ou 67).</summary>
    public static int CountSegments(string text)
    {
        var septets = 0;
        foreach (var character in text)
        {
            if (Gsm7Basic.Contains(character))
            {
                septets++;
            }
            else if (Gsm7Extension.Contains(character))
            {
                septets += 2;
            }
            else
            {
                septets = -1;
                break;
            }
        }

        if (septets >= 0)
        {
            return septets <= 160 ? 1 : (septets + 152) / 153;
        }

        return text.Length <= 70 ? 1 : (text.Length + 66) / 67;
    }

    private void Map(WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            if (_apiKey is not null
                && context.Request.Headers.Authorization.ToString() != "Bearer " + _apiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { error = "invalid API key" });
                return;
            }

            await next(context);
        });

        app.MapPost("/messages", (SendRequest? request) => Take(request));
        app.MapGet("/messages", () => Results.Ok(Messages));
        app.MapGet("/messages/{id}", (string id) =>
            _messages.TryGetValue(id, out var message) ? Results.Ok(message) : Results.NotFound());
        app.MapGet("/status", () => Results.Ok(new { status = "ready", messages = _messages.Count, balance = Balance }));
        app.MapGet("/balance", () => Results.Ok(new { balance = Balance, currency = "DZD" }));
    }

    /// <summary>Prend un message : destinataire international, texte non vide, credit suffisant.</summary>
    private IResult Take(SendRequest? request)
    {
        if (request is null || string.IsNullOrEmpty(request.To) || !InternationalNumber().IsMatch(request.To))
        {
            return Results.BadRequest(new { error = "to must be an international number (digits, country code first)" });
        }

        if (string.IsNullOrEmpty(request.Text))
        {
            return Results.BadRequest(new { error = "text is empty" });
        }

        var segments = CountSegments(request.Text);
        var cost = segments * _pricePerSegment;
        lock (_balanceLock)
        {
            if (_balance < cost)
            {
                return Results.Json(new { error = "insufficient balance", balance = _balance },
                    statusCode: StatusCodes.Status402PaymentRequired);
            }

            _balance -= cost;
        }

        var id = Interlocked.Increment(ref _lastId).ToString(CultureInfo.InvariantCulture);
        var message = new GatewayMessage(
            id, request.To, request.Text, request.Sender, segments, cost, "delivered", DateTime.UtcNow);
        _messages[id] = message;
        return Results.Created("/messages/" + id, new { id, status = message.Status, segments, cost });
    }

    [GeneratedRegex("^[1-9][0-9]{7,14}$")]
    private static partial Regex InternationalNumber();

    /// <summary>Corps de <c>POST messages</c>.</summary>
    private sealed record SendRequest(string? To, string? Text, string? Sender);
}
