namespace SelvoMex.Domain.Contracts.Fiscal;

using SelvoMex.Domain.Enums;

/// <summary>Calendrier fiscal d'une année : événements + régime du profil.</summary>
public sealed record FiscalCalendarDto(
    int Year,
    TaxRegime Regime,
    bool HasProfile,
    IReadOnlyList<FiscalEventDto> Events);

/// <summary>Demande de (re)générer le calendrier d'une année.</summary>
public sealed record GenerateCalendarRequest(int Year);

/// <summary>Résultat de la génération (idempotente) : nombre d'événements créés.</summary>
public sealed record GenerateCalendarResultDto(int Year, int CreatedCount, int TotalCount);

/// <summary>Ajouter un événement fiscal manuel (jamais régénéré).</summary>
public sealed record CreateFiscalEventRequest(string Title, DateOnly? DueDate, int LeadDays);

/// <summary>Modifier le préavis d'un événement.</summary>
public sealed record UpdateFiscalEventRequest(int LeadDays);

/// <summary>Marquer un événement comme fait / pas fait.</summary>
public sealed record SetFiscalEventDoneRequest(bool IsDone);

/// <summary>Profil fiscal du cabinet (NIF/NIS, régime applicable depuis la date d'effet).</summary>
/// <remarks>
/// EmployeeCount/CnasPeriodicity : paramètres de l'assiette CNAS saisis avec le reste du profil.
/// </remarks>
public sealed record FiscalProfileDto(
    int Id,
    string BusinessName,
    string? Nif,
    string? Nis,
    string? TaxArticle,
    string? TaxOffice,
    TaxRegime Regime,
    bool IsVatLiable,
    DateOnly EffectiveFrom,
    bool IsActive,
    int EmployeeCount = 0,
    CnasPeriodicity CnasPeriodicity = CnasPeriodicity.Quarterly);
