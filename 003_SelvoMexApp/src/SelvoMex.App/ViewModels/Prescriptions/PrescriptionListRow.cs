/*
 * Immutable list row for one prescription, with display values already formatted as text.
 */
namespace SelvoMex.App.ViewModels.Prescriptions;

public sealed record PrescriptionListRow(
    int Id,
    string Number,
    int PatientId,
    string PatientFullName,
    string PractitionerName,
    string IssuedDateText,
    string LanguageText,
    string LineCountText,
    string StatusText,
    bool IsPrinted);
