using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.WorkOrders;

/// <summary>
/// Proposta de estados (<c>ProposedStates</c>) para os dentes de um
/// paciente no odontograma, emitida na instalação da prótese.
/// </summary>
public sealed record WorkOrderPlacementProposalDto(
    int PatientId,
    IReadOnlyList<int> Teeth,
    IReadOnlyList<ToothState> ProposedStates);
