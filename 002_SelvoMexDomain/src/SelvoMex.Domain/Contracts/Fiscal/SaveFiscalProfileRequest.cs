using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// <c>POST api/v1/fiscal_profiles</c>.
/// Crée (ou met à jour, en l'absence d'EF applicative) la version fiscale
/// active du cabinet. <see cref="EffectiveFrom"/> est horodatée par le
/// service à l'instant UTC du serveur.
/// </summary>
public sealed record SaveFiscalProfileRequest(
    string BusinessName,
    string Nif,
    string? Nis,
    string? TaxArticle,
    string? TaxOffice,
    DateOnly? EffectiveFrom,
    TaxRegime? Regime = null,
    bool? IsVatLiable = null,
    int? EmployeeCount = null,
    CnasPeriodicity? CnasPeriodicity = null);
