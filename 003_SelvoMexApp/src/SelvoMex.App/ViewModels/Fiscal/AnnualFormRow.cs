using SelvoMex.Domain.Contracts.Fiscal;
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
    IReadOnlyList<AnnualLineRow> Lines)
{
    /// <summary>
    /// Construit la ligne d'une liasse : générable si elle est disponible et pas encore générée ;
    /// l'état est celui de la déclaration existante, sinon la raison qui la bloque.
    /// </summary>
    public static AnnualFormRow From(AnnualDeclarationDto dto, Services.LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);
        // An existing declaration's status wins over any blocker. With neither, the status text is
        // empty.
        var statusText = dto.ExistingStatus is { } status
            ? localization.GetEnumLabel($"DeclarationStatus_{status}")
            : dto.Blocker is { } blocker
                ? localization.GetEnumLabel($"AnnualBlocker_{blocker}")
                : string.Empty;
        // Generation needs availability and no existing declaration, so CanGenerate and
        // IsGenerated are never both true.
        return new AnnualFormRow(
            dto.Type,
            dto.LabelFr,
            Domain.Clinical.MoneyFormat.FromCentimes(dto.TotalCts),
            statusText,
            dto.IsAvailable && dto.ExistingStatus is null,
            dto.ExistingStatus is not null,
            dto.ExistingDeclarationId,
            [.. dto.Lines.Select(AnnualLineRow.From)]);
    }
}
