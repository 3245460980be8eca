using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Sms;

/// <summary>
/// Emission de la file des SMS (M13) : les messages <see cref="SmsStatus.Queued"/> partent par le fournisseur
/// choisi, dans l'ordre de mise en file. Chaque tentative est comptee ; un message passe
/// <see cref="SmsStatus.Failed"/> apres <see cref="MaxAttempts"/> echecs. Fournisseur indisponible : rien n'est
/// tente, les messages restent en file.
/// </summary>
public sealed partial class SmsDispatchService
{
    /// <summary>Nombre de tentatives avant l'echec definitif d'un message.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Nombre maximal de messages emis par passe.</summary>
    private const int BatchSize = 50;

    /// <summary>Longueur maximale de la raison d'echec conservee.</summary>
    private const int MaxFailureReasonLength = 500;

    private readonly SelvoMexDbContext _db;
    private readonly ISmsProviderResolver _providers;
    private readonly IClock _clock;
    private readonly IEventBroadcaster _events;
    private readonly ILogger<SmsDispatchService> _logger;

    public SmsDispatchService(
        SelvoMexDbContext db,
        ISmsProviderResolver providers,
        IClock clock,
        IEventBroadcaster events,
        ILogger<SmsDispatchService> logger)
    {
        _db = db;
        _providers = providers;
        _clock = clock;
        _events = events;
        _logger = logger;
    }

    /// <summary>
    /// Emet les messages en file. Retourne le nombre de messages envoyes a cette passe.
    /// </summary>
    public async Task<int> DispatchQueuedAsync(CancellationToken cancellationToken = default)
    {
        List<SmsMessage> queued = await _db.SmsMessages
            .Where(m => m.Status == SmsStatus.Queued)
            .OrderBy(m => m.CreatedAtUtc)
            .ThenBy(m => m.Id)
            .Take(BatchSize)
            .ToListAsync(cancellationToken);
        if (queued.Count == 0)
        {
            return 0;
        }

        // Le fournisseur est sonde avant d'entamer les tentatives : indisponible, il ne consomme aucun essai.
        var status = await _providers.ProbeAsync(cancellationToken);
        ISmsProvider? provider = status.IsAvailable ? _providers.Current : null;
        if (provider is null)
        {
            return 0;
        }

        var sent = 0;
        foreach (SmsMessage message in queued)
        {
            message.RetryCount++;
            try
            {
                await provider.SendAsync(message.PhoneNumber, message.Body, cancellationToken);
                message.Status = SmsStatus.Sent;
                message.SentAtUtc = _clock.UtcNow;
                message.FailureReason = null;
                sent++;
            }
            catch (Exception exception) when (
                exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                message.FailureReason = exception.Message.Length > MaxFailureReasonLength
                    ? exception.Message[..MaxFailureReasonLength]
                    : exception.Message;
                if (message.RetryCount >= MaxAttempts)
                {
                    message.Status = SmsStatus.Failed;
                }

                LogAttemptFailed(message.Id, message.RetryCount, message.FailureReason);
            }

            message.UpdatedAtUtc = _clock.UtcNow;
            await _db.SaveChangesAsync(CancellationToken.None);
            await _events.BroadcastAsync(
                new SmsStatusChanged(
                    Guid.NewGuid(), _clock.UtcNow, Guid.Empty, message.Id, message.PatientId,
                    message.Status, message.FailureReason),
                CancellationToken.None);
        }

        LogDispatched(sent, queued.Count);
        return sent;
    }

    [LoggerMessage(EventId = 6320, Level = LogLevel.Information,
        Message = "File SMS : {Sent} envoye(s) sur {Attempted} tente(s)")]
    private partial void LogDispatched(int sent, int attempted);

    [LoggerMessage(EventId = 6321, Level = LogLevel.Warning,
        Message = "SMS {MessageId} : tentative {Attempt} en echec ({Reason})")]
    private partial void LogAttemptFailed(int messageId, int attempt, string reason);
}
