/*
 * Defines an immutable row pairing a treatment session's raw values with preformatted display
 * text.
 */
namespace SelvoMex.App.ViewModels.Patients;

public sealed record TreatmentSessionRow(
    int Id,
    int SequenceNumber,
    string NumberText,
    string LabelText,
    string AppointmentText,
    bool IsDone,
    string ItemCountText,
    string DisplayText);
