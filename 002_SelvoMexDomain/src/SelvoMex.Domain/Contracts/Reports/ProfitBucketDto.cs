using System;

namespace SelvoMex.Domain.Contracts.Reports;

// Une ligne du « Compte de résultat » (rapport 4, CU-9bis') : une tranche de temps
// où l'on place les encaissements face aux charges (cf. docs/exports/resultat.md).
// Des VALEURS, pas des entités métier : RevenueCts vient de l'encaissement
// (centimes, ADR-0002), ExpenseCts de la charge.

/// Une tranche du compte de résultat.
public sealed record ProfitBucketDto(
    DateOnly From,
    DateOnly To,
    long RevenueCts,
    long ExpenseCts);
