using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Une ligne de detail d'une liasse (un poste/bordereau) : libelle francais et montant deja
/// formate.
/// </summary>
public sealed record AnnualLineRow(string Label, string AmountText)
{
    /// <summary>
    /// Construit une ligne de detail depuis son DTO. Le montant passe par
    /// <see cref="Domain.Clinical.MoneyFormat"/>, qui convertit les centimes pour l'affichage.
    /// </summary>
    public static AnnualLineRow From(G50LineDto dto)
    {
        // A null DTO fails here, before any formatting. Amounts stay in centimes until MoneyFormat
        // renders them.
        ArgumentNullException.ThrowIfNull(dto);
        return new AnnualLineRow(dto.LabelFr, Domain.Clinical.MoneyFormat.FromCentimes(dto.AmountCts));
    }
}
