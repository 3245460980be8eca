namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Corpo do POST /api/fiscal/casnos/generate (Fase 3.2, v1.2.0.0).
/// DeclaredIncomeCts é opcional.
/// </summary>
public sealed record GenerateCasnosRequest(
    int Year,
    long? DeclaredIncomeCts);
