using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client des endpoints du menu Stock : articles, résidus, jeu de stock, mouvements, état.
/// La date et le solde restent calculés côté serveur, souvent dans la DB — le poste n'invente
/// jamais un stock courant (plan §22.1, notamment §7.7).
/// </summary>
public interface IStockApiClient
{
    /// <summary>Liste filtrée des articles (solde calculé côté serveur) et ses indicateurs.</summary>
    Task<StockListDto> GetListAsync(string? query = null, StockItemCategory? category = null, StockAlertFilter filter = StockAlertFilter.All, bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Fiche d'un article (souche, deux soldes, coût moyen pondéré, derniers mouvements).</summary>
    Task<StockItemDetailDto> GetItemAsync(int stockItemId, CancellationToken cancellationToken = default);

    /// <summary>Crée un article. Élément de souche protégé : jamais avec un seuil nul (§3.1, §3.7).</summary>
    Task<StockItemDetailDto> CreateItemAsync(SaveStockItemRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met à jour un article (§3.7).</summary>
    Task<StockItemDetailDto> UpdateItemAsync(int stockItemId, SaveStockItemRequest request, CancellationToken cancellationToken = default);

    /// <summary>Désactive ou réactive un article — jamais de suppression physique : le mouvement trace l'ancien état effectif (§3.2).</summary>
    Task<StockItemDetailDto> SetItemActiveAsync(int stockItemId, bool isActive, CancellationToken cancellationToken = default);

    /// <summary>Enregistre un mouvement manuel (entrée retour, sortie, résidu). Le solde et le stock réel sont recalculés par la passerelle dans la transaction de l'opération (§22.2).</summary>
    Task<StockItemDetailDto> CreateMovementAsync(int stockItemId, CreateStockMovementRequest request, CancellationToken cancellationToken = default);

    /// <summary>Jeu de stock actif du cabinet, lignes chargées, ou <see langword="null"/> s'il n'y en a pas — rien n'est créé côté lecture.</summary>
    Task<StockTakeDto?> GetCurrentStockTakeAsync(CancellationToken cancellationToken = default);

    /// <summary>Dernier jeu clôturé du cabinet (réservé Admin, contrainte 112), ou <see langword="null"/>.</summary>
    Task<StockTakeDto?> GetLastValidatedStockTakeAsync(CancellationToken cancellationToken = default);

    /// <summary>Un jeu de stock et ses lignes ; <see langword="null"/> s'il n'existe pas (aucune exception pour une simple absence).</summary>
    Task<StockTakeDto?> GetStockTakeAsync(int stockTakeId, CancellationToken cancellationToken = default);

    /// <summary>Démarre un jeu et fige l'instantané de compte physique des articles actifs (§7.7).</summary>
    Task<StockTakeDto> StartStockTakeAsync(StartStockTakeRequest request, CancellationToken cancellationToken = default);

    /// <summary>Enregistre le compte physique ligne par ligne, réécriture idempotente (§7.7).</summary>
    Task<StockTakeDto> SaveCountsAsync(int stockTakeId, SaveStockTakeCountsRequest request, CancellationToken cancellationToken = default);

    /// <summary>Clôture un jeu : mouvements de variation figés avec le coût moyen pondéré courant, qui devient un instantané. Refusé tant qu'une ligne manque de compte.</summary>
    Task<StockTakeDto> ValidateStockTakeAsync(int stockTakeId, CancellationToken cancellationToken = default);

    /// <summary>Annule un jeu en cours ; idempotent sur un jeu déjà annulé.</summary>
    Task<StockTakeDto> CancelStockTakeAsync(int stockTakeId, CancellationToken cancellationToken = default);

    /// <summary>Synthèse de la consommation d'une période sur les sorties certifiées (§7.8) : RBAC serveur, UNASSIGNED distinct, plafond de plages rejeté côté serveur.</summary>
    Task<StockPeriodReportDto> GetPeriodReportAsync(DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default);
}
