namespace SelvoMex.Domain.Contracts.Settings;

/// <summary>
/// NIF / NIS / Article du cabinet, tels qu'ils apparaissent (ou non) sur la
/// facture.
/// </summary>
///
/// <param name="Nif">Numéro d'identification fiscale.</param>
/// <param name="Nis">Numéro d'identification statistique.</param>
/// <param name="TaxArticle">Article d'imposition.</param>
public sealed record CabinetFiscalIdentityDto(string Nif, string Nis, string TaxArticle);
