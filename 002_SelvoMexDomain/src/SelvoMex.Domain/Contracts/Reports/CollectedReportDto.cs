using System;
using System.Collections.Generic;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Reports;

// DTOs du rapport 1 « réalisé » (cf. CONTEXT.md) — des VALEURS (montants
// en CENTIMES, cf. ADR-0002), pas des entités métier : les montants par patient
// ne sont jamais persistés (ils se déduisent des paiements et du tarif). La part
// praticien est absente en V1 (cf. docs/exports/realise.md : pas de colonne % /
// part praticien tant qu'aucun barème n'est décidé — garde-fou ADR-0009).

/// Une ligne du journal des paiements encaissés sur la période.
public sealed record CollectedRowDto(
    DateOnly EntryDate,
    string Label,
    string PatientName,
    PaymentMethod Method,
    long AmountCts);

/// Une tranche du profil temporel (ventilation des encaissements).
public sealed record ReportBucketDto(DateOnly From, DateOnly To, long AmountCts);

/// Résultat d'un rapport « réalisé » : le journal détaillé, son total, la
/// ventilation par moyen de règlement et le profil temporel (cf. docs/exports/realise.md).
public sealed record CollectedReportDto(
    IReadOnlyList<CollectedRowDto> Rows,
    long TotalCts,
    IReadOnlyList<ReportBreakdownDto> ByMethod,
    IReadOnlyList<ReportBucketDto> ByBucket);
