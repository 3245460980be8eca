using System.Globalization;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Reports;

/// <summary>
/// Catalogue des rapports (M14) : la liste des rapports proposés, leur code d'affichage
/// (<c>RPT-01</c>…, utilisé aussi dans la route) et les rôles qui peuvent les voir.
/// </summary>
public static class ReportCatalog
{
    private const string DisplayPrefix = "RPT-";

    private static readonly UserRole[] FinanceRoles = [UserRole.Admin, UserRole.Doctor, UserRole.Accountant];

    private static readonly UserRole[] AllRoles = [UserRole.Admin, UserRole.Doctor, UserRole.Secretary, UserRole.Accountant];

    /// <summary>Tous les rapports du catalogue, dans l'ordre de leur code.</summary>
    public static IReadOnlyList<ReportDefinition> All { get; } =
    [
        new(ReportCode.Revenue, ReportSection.Finance,
            ReportFilterKind.Period | ReportFilterKind.PaymentMethod | ReportFilterKind.Practitioner | ReportFilterKind.ActCategory,
            FinanceRoles),
        new(ReportCode.Expenses, ReportSection.Finance,
            ReportFilterKind.Period | ReportFilterKind.ExpenseCategory | ReportFilterKind.Supplier,
            FinanceRoles),
        new(ReportCode.Profit, ReportSection.Finance,
            ReportFilterKind.Period | ReportFilterKind.Granularity,
            FinanceRoles),
        new(ReportCode.NewPatients, ReportSection.Activity,
            ReportFilterKind.Period | ReportFilterKind.Granularity,
            AllRoles),
        new(ReportCode.ActMix, ReportSection.Activity,
            ReportFilterKind.Period | ReportFilterKind.ActCategory,
            AllRoles),
        new(ReportCode.NoShows, ReportSection.Activity,
            ReportFilterKind.Period | ReportFilterKind.Granularity | ReportFilterKind.Practitioner,
            AllRoles),
        new(ReportCode.TopActs, ReportSection.Activity,
            ReportFilterKind.Period | ReportFilterKind.ActCategory | ReportFilterKind.Practitioner,
            AllRoles),
        new(ReportCode.Receivables, ReportSection.Finance,
            ReportFilterKind.AgeBucket | ReportFilterKind.MinBalance,
            AllRoles),
        new(ReportCode.LabActivity, ReportSection.Logistics,
            ReportFilterKind.Period | ReportFilterKind.Laboratory | ReportFilterKind.WorkOrderStatus,
            AllRoles),
        new(ReportCode.StockUsage, ReportSection.Logistics,
            ReportFilterKind.Period | ReportFilterKind.StockItem,
            AllRoles),
    ];

    /// <summary>Fiche du rapport, ou <see langword="null"/> s'il n'est pas au catalogue.</summary>
    public static ReportDefinition? Find(ReportCode code) =>
        All.FirstOrDefault(definition => definition.Code == code);

    /// <summary>Rapports que le rôle peut ouvrir.</summary>
    public static IReadOnlyList<ReportDefinition> For(UserRole role) =>
        All.Where(definition => definition.Roles.Contains(role)).ToList();

    /// <summary>Vrai si le rapport est au catalogue et ouvert au rôle.</summary>
    public static bool IsAllowed(ReportCode code, UserRole role) =>
        Find(code) is { } definition && definition.Roles.Contains(role);

    /// <summary>Code d'affichage du rapport (<c>RPT-01</c>), aussi segment de sa route.</summary>
    public static string ToDisplayCode(ReportCode code) =>
        string.Create(CultureInfo.InvariantCulture, $"{DisplayPrefix}{(int)code:D2}");

    /// <summary>
    /// Rapport du catalogue désigné par son code d'affichage (casse indifférente),
    /// ou <see langword="null"/> si aucun ne correspond.
    /// </summary>
    public static ReportCode? Parse(string? displayCode)
    {
        var value = displayCode?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        foreach (var definition in All)
        {
            if (string.Equals(ToDisplayCode(definition.Code), value, StringComparison.OrdinalIgnoreCase))
            {
                return definition.Code;
            }
        }

        return null;
    }
}
