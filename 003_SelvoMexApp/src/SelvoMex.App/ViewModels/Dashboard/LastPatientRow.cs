namespace SelvoMex.App.ViewModels.Dashboard;

/// <summary>
/// Compact row in the "Last registered patient" mini-card. Holds pre-formatted strings so the
/// view only binds them — no formatting lives in the XAML.
/// </summary>
public sealed record LastPatientRow(
    string FullName,
    string SexLabel,
    string AgeText,
    string PractitionerName,
    string CreatedAtText);
