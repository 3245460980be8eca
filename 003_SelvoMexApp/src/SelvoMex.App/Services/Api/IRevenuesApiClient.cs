using SelvoMex.Domain.Contracts.Revenues;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client des endpoints du menu Revenues : journal des gains, clôture de caisse, date servie par le serveur
/// (le poste ne choisit jamais son propre « aujourd'hui » — le fuseau et la date font partie de la DB).
/// </summary>
public interface IRevenuesApiClient
{
    /// <summary>Journal d'un jour.</summary>
    Task<RevenueDayDto> GetDayAsync(DateOnly day, CancellationToken cancellationToken = default);

    /// <summary>Journal d'un mois civil entier.</summary>
    Task<RevenueMonthDto> GetMonthAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>Jours non clôturés sur lesquels il y a quelque chose à retrouver (navigation passé/futur).</summary>
    Task<IReadOnlyList<OpenDayDto>> GetOpenDaysAsync(CancellationToken cancellationToken = default);

    /// <summary>Aperçu du bilan d'un jour avant clôture (rien n'est enregistré).</summary>
    Task<ClosurePreviewDto> PreviewClosureAsync(DateOnly closureDate, CancellationToken cancellationToken = default);

    /// <summary>Effectue la clôture de caisse (réservée Admin côté serveur).</summary>
    Task<CloseCashResultDto> CloseCashAsync(CloseCashRequest request, CancellationToken cancellationToken = default);

    /// <summary>Annule une clôture de caisse (réservé Admin côté serveur).</summary>
    Task ReverseClosureAsync(int closureId, CancellationToken cancellationToken = default);

    /// <summary>Ajoute un autre gain manuel (réservé Admin côté serveur).</summary>
    Task<RevenueEntryDto> AddManualEntryAsync(AddManualEntryRequest request, CancellationToken cancellationToken = default);

    /// <summary>Annule un autre gain manuel (réservé Admin côté serveur).</summary>
    Task<RevenueEntryDto> ReverseManualEntryAsync(int entryId, CancellationToken cancellationToken = default);

    /// <summary>Répare un paiement orphelin repéré par le bilan (réservé Admin côté serveur).</summary>
    Task<RevenueEntryDto> RepairOrphanPaymentAsync(int paymentId, CancellationToken cancellationToken = default);
}
