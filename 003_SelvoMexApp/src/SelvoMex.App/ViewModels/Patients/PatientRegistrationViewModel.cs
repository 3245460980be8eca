/*
 * Defines an immutable option holding a wilaya id and name beside a separate display label.
 */
namespace SelvoMex.App.ViewModels.Patients;

public sealed record WilayaOption(
    int Id,
    string Name,
    string Label);
