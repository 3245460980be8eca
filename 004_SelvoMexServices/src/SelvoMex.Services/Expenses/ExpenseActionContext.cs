using SelvoMex.Domain.Enums;
using System;
using System.Linq;

namespace SelvoMex.Services.Expenses
{
    /// <summary>
    /// Minimal context used for expense approval operations. Decouples the operation from <see cref="Infrastructure.Session.SessionInfo"/>
    /// so the service can be tested directly without resolving a Session and a WorkstationId.
    /// </summary>
    public sealed record ExpenseActionContext(int UserId, UserRole Role, Guid WorkstationId);
}
