using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Revenues;

/// <summary>Lançamento de receita.</summary>
public sealed record RevenueEntryDto(
    int Id,
    DateOnly EntryDate,
    DateTime RecordedAtLocal,
    long AmountCts,
    PaymentMethod Method,
    string Label,
    int? PatientId,
    string? PatientName,
    int? PractitionerId,
    string? PractitionerName,
    int? PaymentId,
    bool IsLocked,
    bool IsReversal);

/// <summary>Total de receitas por método numa data (para o painel do dia).</summary>
public sealed record MethodTotalDto(PaymentMethod Method, long AmountCts, int LineCount);

/// <summary>Total de receitas por profissional numa data (para o painel do dia).</summary>
public sealed record PractitionerTotalDto(int? PractitionerId, string? PractitionerName, long AmountCts, int LineCount);

/// <summary>Registo de um fecho de caixa.</summary>
public sealed record CashClosureDto(
    int Id,
    DateOnly ClosureDate,
    long TotalAmountCts,
    int LineCount,
    string? Notes,
    DateTime ClosedAtLocal,
    string? ClosedByUserName);
