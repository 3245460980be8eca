/*
 * Turns patient list or detail DTOs into SMS recipient suggestions, each showing the last name,
 * then the first name, and the phone number.
 */
namespace SelvoMex.App.ViewModels.Sms;

public sealed record SmsPatientSuggestion(
    int Id,
    string DisplayName,
    string Phone,
    SelvoMex.Domain.Enums.Language? SmsLanguage)
{
    public static SmsPatientSuggestion From(SelvoMex.Domain.Contracts.Patients.PatientListItemDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // SmsLanguage stays null in both factories, so a suggestion only carries a language when
        // built through the constructor.
        return new SmsPatientSuggestion(dto.Id, $"{dto.LastName} {dto.FirstName}", dto.Phone, null);
    }

    public static SmsPatientSuggestion From(SelvoMex.Domain.Contracts.Patients.PatientDetailDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new SmsPatientSuggestion(dto.Id, $"{dto.LastName} {dto.FirstName}", dto.Phone, null);
    }
}
