namespace SelvoMex.App.ViewModels.Patients;

/// <summary>
/// Danh sách bệnh nhân dạng bảng.
/// </summary>
public sealed record PatientListItem(
    int Id,
    string LastName,
    string FirstName,
    string FullName,
    string GenderText,
    string AgeText,
    string Phone,
    string Barcode,
    string BalanceText,
    bool HasOutstandingBalance,
    bool HasCriticalHistory,
    string CreatedAtText);
