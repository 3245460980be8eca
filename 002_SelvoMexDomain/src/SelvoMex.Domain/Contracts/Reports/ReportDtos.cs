using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;

namespace SelvoMex.Domain.Contracts.Reports;

// ════════════════════════════════════════════════════════════
// DTO pour le module Reports
//
//  STRATEGIE :
//   - Query : filtres partages par les onglets (chaque rapport
//     n'utilise que les champs qui le concernent)
//   - ReportBreakdownDto : ventilation (id, libelle, montant, nb lignes)
//   - ExpenseReportDto : lignes + totaux + ventilation par categorie
// ════════════════════════════════════════════════════════════

/// <summary>
/// Parametres de filtrage partages par les rapports Reports. Tous
/// optionnels.
/// </summary>
public sealed record ReportQueryDto(
    DateOnly? From               = null,
    DateOnly? To                 = null,
    ReportGranularity? Granularity = null,
    int?      CategoryId         = null,
    int?      SupplierId         = null,
    ReportTab? Tab               = null,
    // ── V1.1 — nouveaux filtres ──
    PaymentMethod? PaymentMethod = null,    // mode paiement (encaissement)
    int?      PractitionerId     = null,    // intervenant pour le rapport CA
    ActCategory? ActCategory     = null,    // nature d'acte pour le rapport CA
    DebtAgeBucket? AgeBucket     = null,    // tranche anciennete pour l'impaye
    long?     MinBalanceCts      = null,    // montant minimum d'impaye
    // ── V1.1 — nouveaux filtres ──
    int?      LaboratoryId       = null,    // fournisseur labo
    WorkOrderStatus? WorkOrderStatus = null,// statut des actes
    int?      StockItemId        = null     // article de stock
);

/// <summary>
/// Ligne de ventilation d'un rapport : identifiant, libelle, montant
/// cumule et nombre de lignes contributives.
/// </summary>
public sealed record ReportBreakdownDto(
    int    Id,
    string Label,
    long   AmountCts,
    int    LineCount
);

/// <summary>
/// Une ligne du rapport Expenses.
/// </summary>
public sealed record ExpenseReportRowDto(
    DateOnly EntryDate,
    string   CategoryLabel,
    string   SupplierName,
    string   Label,
    string   PieceRef,
    long     AmountTtcCts,
    long     VatDeductibleCts
);

/// <summary>
/// Result of the expense report. Every *Cts amount is in cents, held as long. TotalTtcCts and
/// VatDeductibleCts are report-wide totals. ByCategory holds one ReportBreakdownDto per category
/// with its amount and contributing row count. Rows carries each entry with its own TTC and
/// deductible VAT amounts.
/// </summary>
public sealed record ExpenseReportDto(
    IReadOnlyList<ExpenseReportRowDto> Rows,
    long TotalTtcCts,
    long VatDeductibleCts,
    IReadOnlyList<ReportBreakdownDto> ByCategory
);
