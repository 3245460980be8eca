namespace SelvoMex.App.ViewModels.Appointments;

/// <summary>
/// Maslahat qatori (ism/telefon orqali patient topish natijasi). Tanlangach PatientId qo'llanadi.
/// </summary>
public sealed record AppointmentPatientSuggestion(int Id, string FullName, string Phone, string Barcode);
