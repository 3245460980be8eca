using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client des endpoints du menu Messages (SMS). La file est une projection de lecture ; la mise
/// en file construit le corps depuis les données DB (jamais le texte du poste).
/// </summary>
public interface ISmsApiClient
{
    /// <summary>Charge la file des messages (filtres facultatifs) avec les compteurs du tableau de bord.</summary>
    Task<SmsJournalDto> GetJournalAsync(SmsStatus? status = null, string? search = null, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);

    /// <summary>Met un message en file (gabarit au choix ou message ponctuel écrit à la main).</summary>
    Task<SmsMessageRowDto> QueueAsync(QueueSmsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met en file, en une fois, un rappel d'impayés pour une sélection de fiches (barographe impayés).</summary>
    Task<IReadOnlyList<SmsDebtReminderOutcomeDto>> QueueDebtRemindersAsync(IReadOnlyList<int> patientIds, CancellationToken cancellationToken = default);

    /// <summary>Retente l'envoi d'un message à l'échec (repasse à la file puis essaie tout de suite).</summary>
    Task<SmsMessageRowDto> RetryAsync(int messageId, CancellationToken cancellationToken = default);

    /// <summary>Gabarits modifiables du cabinet (les gabarits d'événement vivent côté serveur).</summary>
    Task<IReadOnlyList<SmsTemplateDto>> GetTemplatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Crée ou met à jour un gabarit modifiable.</summary>
    Task<SmsTemplateDto> SaveTemplateAsync(SaveSmsTemplateRequest request, CancellationToken cancellationToken = default);

    /// <summary>État de la passerelle : activation et appui de l'envoi automatique.</summary>
    Task<SmsProviderStatusDto> GetProviderStatusAsync(CancellationToken cancellationToken = default);
}
