namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Corpo do POST /api/fiscal/estimate/simulate (v1.2.0, Fase 3).
/// </summary>
public sealed record SimulateEstimateRequest(
    int Year,
    long TurnoverCts,
    long ExpensesCts);
