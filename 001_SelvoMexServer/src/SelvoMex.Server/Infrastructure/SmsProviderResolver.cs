using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Sms;
using SelvoMex.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Resout le fournisseur d'envoi SMS choisi dans les reglages du cabinet, relu a chaque demande : la bascule
/// **entre modem et passerelle** se fait sans redemarrage.
/// </summary>
public sealed partial class SmsProviderResolver : ISmsProviderResolver
{
    /// <summary>Cle du fournisseur choisi dans les reglages du cabinet.</summary>
    private const string ProviderKey = "Sms.Provider";

    /// <summary>Lecture de la cle choisie par requete, en portee de courte duree.</summary>
    private readonly IServiceScopeFactory _scopes;

    /// <summary>Client HTTP parametre de la passerelle, fabrique par le pool `IHttpClientFactory`.</summary>
    private readonly IHttpClientFactory _httpClients;

    /// <summary>Port COM du modem et URL de passerelle.</summary>
    private readonly SmsProviderOptions _options;

    /// <summary>Diagnostic de l'indisponibilite du fournisseur.</summary>
    private readonly ILogger<SmsProviderResolver> _logger;

    /// <summary>Indicateur d'accessibilite du fournisseur, mis a jour a chaque sondage.</summary>
    private volatile bool _isAvailable = true;

    /// <summary>
    /// Resout le fournisseur configure : sa cle dans les reglages du cabinet, le modem a defaut.
    /// </summary>
    /// <param name="scopes">Les portees de service, pour lire la cle choisie en reglage.</param>
    /// <param name="httpClients">La fabrique HTTP des clients de passerelle.</param>
    /// <param name="options">Le port COM du modem et l'URL de passerelle, lus au demarrage.</param>
    /// <param name="logger">Le journal de supervision.</param>
    public SmsProviderResolver(
        IServiceScopeFactory scopes,
        IHttpClientFactory httpClients,
        SmsProviderOptions options,
        ILogger<SmsProviderResolver> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        _scopes = scopes;
        _httpClients = httpClients;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsAvailable => _isAvailable;

    /// <inheritdoc />
    public ISmsProvider? Current => Build(ReadProviderName());

    /// <inheritdoc />
    public async Task<SmsProviderStatusDto> ProbeAsync(
        CancellationToken cancellationToken = default)
    {
        var providerName = ReadProviderName();
        var provider = Build(providerName);
        if (provider is null)
        {
            _isAvailable = false;
            return new SmsProviderStatusDto(
                IsAvailable: false,
                ProviderName: providerName,
                BalanceDzd: null,
                FailureReason: "Aucun fournisseur n'est configure.");
        }

        var reason = provider switch
        {
            GsmModemProvider modem => await modem.ProbeAsync(cancellationToken).ConfigureAwait(false),
            HttpGatewayProvider gateway => await gateway.ProbeAsync(cancellationToken)
                .ConfigureAwait(false),
            _ => null,
        };
        _isAvailable = reason is null;
        if (reason is not null)
        {
            LogUnavailable(providerName, reason);
            return new SmsProviderStatusDto(
                IsAvailable: false,
                ProviderName: providerName,
                BalanceDzd: null,
                FailureReason: reason);
        }

        // Un solde indisponible ne dechoit pas un fournisseur : c'est une lecture facultative, jamais un
        // prerequis pour envoyer.
        decimal? balance = null;
        try
        {
            balance = await provider.GetBalanceAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException
                or InvalidOperationException or TimeoutException)
        {
            LogBalanceUnavailable(providerName, exception.Message);
        }

        return new SmsProviderStatusDto(
            IsAvailable: true,
            ProviderName: providerName,
            BalanceDzd: balance,
            FailureReason: null);
    }

    /// <summary>Nom du fournisseur choisi, lu a la demande : a defaut de valeur stockee, le modem.</summary>
    private string ReadProviderName()
    {
        using var scope = _scopes.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<SelvoMexDbContext>();
        var stored = database.Settings.AsNoTracking()
            .Where(setting => setting.Key == ProviderKey)
            .Select(setting => setting.Value)
            .FirstOrDefault();

        return string.IsNullOrWhiteSpace(stored) ? GsmModemProvider.ProviderName : stored;
    }

    /// <summary>
    /// Fabrique le fournisseur demande, ou `null` s'il est incomplet : passerelle choisie sans URL, ou modem
    /// sans port COM.
    /// </summary>
    private ISmsProvider? Build(string providerName)
    {
        if (string.Equals(providerName, HttpGatewayProvider.ProviderName, StringComparison.OrdinalIgnoreCase))
        {
            // Passerelle choisie sans URL : pas de repli silencieux vers le modem.
            return _options.GatewayBaseAddress is null
                ? null
                : new HttpGatewayProvider(
                    _httpClients.CreateClient(HttpGatewayProvider.ProviderName),
                    _options);
        }

        return string.IsNullOrWhiteSpace(_options.ModemPortName) ? null : new GsmModemProvider(_options);
    }

    [LoggerMessage(
        EventId = 6310,
        Level = LogLevel.Information,
        Message = "Fournisseur SMS {Provider} indisponible : {Reason} — les messages restent en file")]
    private partial void LogUnavailable(string provider, string reason);

    [LoggerMessage(
        EventId = 6311,
        Level = LogLevel.Debug,
        Message = "Solde SMS indisponible chez {Provider} : {Reason}")]
    private partial void LogBalanceUnavailable(string provider, string reason);
}
