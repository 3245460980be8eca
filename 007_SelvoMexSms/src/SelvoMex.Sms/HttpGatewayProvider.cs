using System.Globalization;
using System.Text;
using System.Text.Json;
using SelvoMex.Domain.Abstractions;

namespace SelvoMex.Sms;

/// <summary>
/// Envoi des SMS par la passerelle HTTP : le client nomme <see cref="ProviderName"/> porte l'adresse de base,
/// le delai et la cle d'API (en-tete Bearer). La passerelle prend les messages (<c>POST messages</c>),
/// repond sur son etat (<c>GET status</c>) et son solde (<c>GET balance</c>).
/// </summary>
public sealed class HttpGatewayProvider : ISmsProvider
{
    /// <summary>Nom du fournisseur dans le reglage <c>Sms.Provider</c>, et du client HTTP parametre.</summary>
    public const string ProviderName = "HttpGateway";

    private readonly HttpClient _client;
    private readonly SmsProviderOptions _options;

    /// <summary>Cree le fournisseur sur le client HTTP parametre de la passerelle.</summary>
    public HttpGatewayProvider(HttpClient client, SmsProviderOptions options)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(options);
        _client = client;
        _options = options;
    }

    /// <inheritdoc />
    public async Task SendAsync(string number, string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(number);
        ArgumentNullException.ThrowIfNull(text);

        // Corps JSON de longueur connue (Content-Length), sans envoi par morceaux.
        using var content = new StringContent(
            JsonSerializer.Serialize(new { to = SmsPdu.ToInternational(number), text, sender = _options.GatewaySenderId }),
            Encoding.UTF8,
            "application/json");
        using var response = await _client.PostAsync("messages", content, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                "La passerelle SMS a refuse le message (HTTP "
                + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ").",
                inner: null,
                response.StatusCode);
        }
    }

    /// <inheritdoc />
    public async Task<decimal?> GetBalanceAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _client.GetAsync("balance", cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        return document.RootElement.TryGetProperty("balance", out var balance)
            && balance.TryGetDecimal(out var value)
                ? value
                : null;
    }

    /// <summary>Sonde la passerelle (<c>GET status</c>).</summary>
    /// <returns><c>null</c> si elle repond, sinon la raison de l'indisponibilite.</returns>
    public async Task<string?> ProbeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _client.GetAsync("status", cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? null
                : "La passerelle SMS repond HTTP "
                    + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".";
        }
        catch (HttpRequestException exception)
        {
            return "La passerelle SMS est injoignable : " + exception.Message;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return "La passerelle SMS n'a pas repondu dans le delai.";
        }
    }
}
