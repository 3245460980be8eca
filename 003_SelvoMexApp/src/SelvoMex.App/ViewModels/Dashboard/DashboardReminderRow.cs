using System.Windows;

namespace SelvoMex.App.ViewModels.Dashboard;

/// <summary>
/// Reminder row rendered on the dashboard. Holds the display strings plus the overdue
/// flag and the flow direction of the title.
/// </summary>
public sealed record DashboardReminderRow(
    string Title,
    string DueDateText,
    bool IsOverdue,
    FlowDirection TitleFlowDirection);
