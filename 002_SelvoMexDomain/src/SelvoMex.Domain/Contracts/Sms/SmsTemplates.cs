namespace SelvoMex.Domain.Contracts.Sms;

/// <summary>
/// Un message SMS du catalogue, avec ses textes français et arabe et le nombre
/// de segments de chacun.
/// </summary>
public sealed record SmsTemplateDto(
    int Id,
    string Code,
    string Name,
    string BodyFr,
    string BodyAr,
    bool IsActive,
    bool IsSeeded,
    int SegmentCountFr,
    int SegmentCountAr);

/// <summary>
/// Création (<see cref="Id"/> nul) ou mise à jour d'un message SMS.
/// </summary>
public sealed record SaveSmsTemplateRequest(
    int? Id,
    string Code,
    string Name,
    string BodyFr,
    string BodyAr,
    bool IsActive);

/// <summary>
/// État global SMS : le provider est-il disponible, son nom, le solde connu
/// et, le cas échéant, la raison de l'indisponibilité.
/// </summary>
public sealed record SmsProviderStatusDto(
    bool IsAvailable,
    string ProviderName,
    decimal? BalanceDzd,
    string? FailureReason);
