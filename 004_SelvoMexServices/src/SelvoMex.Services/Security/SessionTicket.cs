/*
 * Immutable record of whose session a token opens and from which workstation.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Security;

public sealed record SessionTicket(
    string Token,
    int UserId,
    string Username,
    UserRole Role,
    Guid WorkstationId,
    WorkstationRole WorkstationRole);
