using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Reports;

/// <summary>
/// Fiche d'un rapport du catalogue : son code, la section de l'écran qui le porte,
/// les filtres qu'il accepte et les rôles qui peuvent l'ouvrir.
/// </summary>
public sealed record ReportDefinition(
    ReportCode Code,
    ReportSection Section,
    ReportFilterKind Filters,
    IReadOnlyList<UserRole> Roles);
