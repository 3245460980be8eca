/*
 * Immutable value record bundling a user id, a role and a workstation id.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Billing;

public sealed record BillingActionContext(int UserId, UserRole Role, Guid WorkstationId);
