using System.Collections.Generic;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reports;

// DTOs du rapport 2 « honoraires facturés » (cf. CONTEXT.md, CU-14) — des VALEURS,
// pas des entités métier : compteurs par praticien × acte ; le montant facturé =
// quantité × prix posés. Aucun montant encaissé ni moyen de règlement (le facturé
// ignore les paiements — cf. docs/exports/facture.md).

/// Une ligne du détail facturé : un praticien × un acte.
public sealed record BilledRowDto(
    string PractitionerName,
    ActCategory Category,
    string ActCode,
    string ActLabel,
    int Count,
    long BilledCts);

/// Résultat d'un rapport « honoraires facturés » : le détail, son total, la
/// ventilation par praticien.
public sealed record BilledReportDto(
    IReadOnlyList<BilledRowDto> Rows,
    long TotalCts,
    IReadOnlyList<ReportBreakdownDto> ByPractitioner);
