using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Stock;

/// <summary>
/// Kontekst akcji magazynowej: użytkownik, jego rola i stanowisko.
/// </summary>
public sealed record StockActionContext(int UserId, UserRole Role, Guid WorkstationId);
