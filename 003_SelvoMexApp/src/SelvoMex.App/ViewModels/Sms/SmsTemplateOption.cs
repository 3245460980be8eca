namespace SelvoMex.App.ViewModels.Sms;

/// <summary>
/// Ligne du sélecteur de gabarit de compose : <c>Code</c> vide = « corps personnalisé ».
/// </summary>
public sealed record SmsTemplateOption(string Code, string Name, string BodyFr, string BodyAr)
{
    public bool IsFree => Code.Length == 0;

    /// <summary>
    /// IsFree tests only for an empty Code, so this marks the custom-body row, and its bodies start
    /// empty.
    /// </summary>
    public static SmsTemplateOption Free(string label) => new(string.Empty, label, string.Empty, string.Empty);

    public static SmsTemplateOption From(SelvoMex.Domain.Contracts.Sms.SmsTemplateDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new SmsTemplateOption(dto.Code, dto.Name, dto.BodyFr, dto.BodyAr);
    }
}
