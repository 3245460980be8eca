using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client des endpoints du menu Laboratoires (ordres de travail + répertoire) : créer, suivre,
/// changer de statut, solder. Le serveur impose le RBAC, les transitions légales et les plafonds.
/// </summary>
public interface IWorkOrdersApiClient
{
    /// <summary>Liste filtrée d'ordres de travail et leurs indicateurs ; <paramref name="query"/> facultatif (numéro, fiche, émetteur, laboratoire, amendement).</summary>
    Task<WorkOrderListDto> GetListAsync(string? query = null, WorkOrderStatus? status = null, bool overdueOnly = false, CancellationToken cancellationToken = default);

    /// <summary>Fiche d'un ordre, journal et totaux (y compris <see cref="WorkOrderDetailDto.CanSettle"/>) ; <see langword="null"/> s'il n'existe pas ou hors du périmètre du rôle.</summary>
    Task<WorkOrderDetailDto?> GetWorkOrderAsync(int workOrderId, CancellationToken cancellationToken = default);

    /// <summary>Crée un ordre ; le numéro XXX-DDMM est alloué côté serveur dans la même transaction (rang /2 deux fois côté serveur — amendement missions-tests).</summary>
    Task<WorkOrderDetailDto> CreateAsync(SaveWorkOrderRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met à jour un ordre encore non <c>Received</c> ; le serveur refuse au-delà (suppression → sortie de stock — §3.5). Replacement intégral des missions/tests/matériaux ; solde recalculé dans la même transaction (rang /2 deux fois côté serveur — amendement missions-tests).</summary>
    Task<WorkOrderDetailDto> UpdateAsync(int workOrderId, SaveWorkOrderRequest request, CancellationToken cancellationToken = default);

    /// <summary>Change le statut ; transition illégale rejetée côté serveur. Passer à <c>Received</c> décale le compteur de fabrications et annonce le laboratoire par SMS.</summary>
    Task<ChangeWorkOrderStatusResultDto> ChangeStatusAsync(int workOrderId, ChangeWorkOrderStatusRequest request, CancellationToken cancellationToken = default);

    /// <summary>Solde un ordre <c>Received</c> ou <c>Delivered</c> (casque pratiquant, rôle Receptionist ou plus — <see cref="WorkOrderDetailDto.CanSettle"/>), cumulable avec le solde patient, bornable à l'unité. Ticket thermique + insertion Safe export dans la même transaction.</summary>
    Task<WorkOrderDetailDto> SettleAsync(int workOrderId, SettleWorkOrderRequest request, CancellationToken cancellationToken = default);

    /// <summary>Supprime un ordre non soldé et sans mouvement de stock (le serveur refuse au-delà).</summary>
    Task DeleteAsync(int workOrderId, CancellationToken cancellationToken = default);

    /// <summary>Répertoire des laboratoires du cabinet ; vide tant que le cabinet n'en a pas saisi — jamais de coordonnées d'exemple inventées.</summary>
    Task<IReadOnlyList<LaboratoryDto>> GetLaboratoriesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Crée un laboratoire du répertoire ; une opposition cliente renvoie <see cref="Infrastructure.Http.ApiException"/> avec le détail serveur (présentateur partagé).</summary>
    Task<LaboratoryDto> CreateLaboratoryAsync(SaveLaboratoryRequest request, CancellationToken cancellationToken = default);

    /// <summary>Met à jour un laboratoire.</summary>
    Task<LaboratoryDto> UpdateLaboratoryAsync(int laboratoryId, SaveLaboratoryRequest request, CancellationToken cancellationToken = default);

    /// <summary>Désactive ou réactive un laboratoire — jamais de suppression physique : un ordre en cours le réfère encore.</summary>
    Task<LaboratoryDto> SetLaboratoryActiveAsync(int laboratoryId, bool isActive, CancellationToken cancellationToken = default);
}
