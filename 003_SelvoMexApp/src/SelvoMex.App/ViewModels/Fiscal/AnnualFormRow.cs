using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Une ligne d'une liasse fiscale ou sociale : libelle, montant deja formate et l'etat de
/// generation.
/// </summary>
/// <remarks>
/// Type est stocke sous sa forme enum (et non en chaine) : la commande de generation a
/// besoin de l'enum exact <c>DeclarationType</c>.
/// </remarks>
public sealed record AnnualFormRow(
    DeclarationType Type,
    string Label,
    string TotalText,
    string StatusText,
    bool CanGenerate,
    bool IsGenerated,
    int? DeclarationId,
    IReadOnlyList<AnnualLineRow> Lines);
