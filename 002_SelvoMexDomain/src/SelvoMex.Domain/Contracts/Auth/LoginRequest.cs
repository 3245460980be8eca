/*
 * Holds login credentials with the workstation's id and role; the role falls back to Other when
 * omitted.
 */
using System.Text;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Auth;

public sealed record LoginRequest(
    string Username,
    string Password,
    Guid WorkstationId,
    WorkstationRole WorkstationRole = WorkstationRole.Other)
{
    /// <summary>
    /// Replaces the record's generated member printing, so ToString shows asterisks in place of the
    /// password.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username);
        builder.Append(", Password = ***");
        builder.Append(", WorkstationId = ").Append(WorkstationId);
        builder.Append(", WorkstationRole = ").Append(WorkstationRole);
        return true;
    }
}
