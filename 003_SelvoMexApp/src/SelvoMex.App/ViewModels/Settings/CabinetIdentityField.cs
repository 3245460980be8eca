namespace SelvoMex.App.ViewModels.Settings;

/// <summary>
/// Identifies which field of the «Identité du cabinet» edit form is being edited inline — click →
/// local input (HandBook UI 12.3), one edit at a time across the whole form.
/// </summary>
public enum CabinetIdentityField
{
    /// <summary>
    /// None is 0, the default value; the members after it number on from 1.
    /// </summary>
    None = 0,
    NameFr,
    NameAr,
    PractitionerLineFr,
    PractitionerLineAr,
    AddressFr,
    AddressAr,
    Phone,
    Phone2,
    Email,
    LogoPath
}
