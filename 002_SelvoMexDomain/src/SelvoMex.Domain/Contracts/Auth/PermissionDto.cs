/*
 * Pairs a module name with the access level granted for it.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Auth;

public sealed record PermissionDto(string Module, AccessLevel AccessLevel);
