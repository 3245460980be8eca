using SelvoMex.Domain.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// One preset choice rendered in the period selector.
/// </summary>
/// <param name="Value">The preset.</param>
/// <param name="Label">The display label.</param>
public sealed record ReportPresetOption(ReportPeriodPreset Value, string Label);

/// <summary>
/// One selectable option for an optional filter. The null id means "all values".
/// </summary>
/// <param name="Id">The selected id, or null for "all".</param>
/// <param name="Label">The display name, or the "all" label.</param>
public sealed record ReportFilterOption(int? Id, string Label);

/// <summary>
/// One breakdown granularity choice rendered in the period selector.
/// </summary>
/// <param name="Value">The granularity.</param>
/// <param name="Label">The display label.</param>
public sealed record ReportGranularityOption(
    ReportGranularity Value,
    string Label);
