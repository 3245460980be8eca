namespace SelvoMex.App.ViewModels.Dashboard;

/// <summary>
/// Fiscal deadline surfaced on the dashboard. The view layer owns the colour mapping
/// for <see cref="Severity"/>.
/// </summary>
public sealed record FiscalDeadlineRow(
    string Label,
    string DueDateText,
    string BadgeText,
    FiscalDeadlineSeverity Severity);
