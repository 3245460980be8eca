namespace SelvoMex.Services.Fiscal;

using SelvoMex.Domain.Enums;

/// <summary>
/// Runtime контекст текущего действия для fiscal/audit.
/// </summary>
public sealed record FiscalActionContext(int UserId, UserRole Role, Guid WorkstationId);
