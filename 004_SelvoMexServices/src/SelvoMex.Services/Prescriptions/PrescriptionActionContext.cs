/*
 * Positional record with value equality, holding a user id, a UserRole and a workstation Guid.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Prescriptions;

public sealed record PrescriptionActionContext(int UserId, UserRole Role, Guid WorkstationId);
