using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Settings;

/// <summary>The dentist's own details, the source for the UI form and every document header.</summary>
public sealed record CabinetIdentityDto(
    string NameFr,
    string NameAr,
    string PractitionerLineFr,
    string PractitionerLineAr,
    string AddressFr,
    string AddressAr,
    string Phone,
    string Phone2,
    string Email,
    string LogoPath,
    bool IsComplete,
    CabinetFiscalIdentityDto Fiscal);

/// <summary>The stored logo path, returned so the UI can echo it back when saving.</summary>
public sealed record CabinetLogoDto(string LogoPath);

/// <summary>One row of the dental-act reference listing; IsReferenced is the derived "already in use" indicator. Code is the machine key. LabelFr = French display; LabelAr = Arabic display. Category = the act family.</summary>
public sealed record DentalActListItemDto(
    int Id,
    string Code,
    string LabelFr,
    string LabelAr,
    ActCategory Category,
    long PriceCts,
    bool IsActive,
    bool IsReferenced);

/// <summary>Save payload for a dental act; create and edit share the same shape.</summary>
public sealed record SaveDentalActRequest(
    string Code,
    string LabelFr,
    string LabelAr,
    ActCategory Category,
    long PriceCts,
    bool IsActive);

/// <summary>Result summary of one medication import. Added, Ignored and Failed are row counts; FailedLines = the line numbers that failed.</summary>
public sealed record MedicationImportResultDto(int Added, int Ignored, int Failed, System.Collections.Generic.IReadOnlyList<int> FailedLines);
