/*
 * Carries who acts on a reminder: user id, role and workstation.
 */
using System;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Reminders
{
    public sealed record ReminderActionContext(int UserId, UserRole Role, Guid WorkstationId);
}
