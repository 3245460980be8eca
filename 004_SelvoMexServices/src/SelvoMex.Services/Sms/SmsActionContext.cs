using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Sms;

/// <summary>
/// Identifies who is running an M11 caller (<c>SmsComposeService</c> / <c>SmsStatusPollingService</c>) and
/// from where — the actor for the SMS + SMS-settings <c>SyncAudit</c> rows, the originating workstation for
/// the SMS + SMS-settings cross-workstation broadcasts, and (for the user value) nothing else.
/// Mirrors the receivable/alert-module context deliberately, but with no planned status — the SMS module
/// writes only plain site mutations.
/// </summary>
public sealed record SmsActionContext(int UserId, UserRole Role, Guid WorkstationId)
{
    /// <summary>
    /// A system action (recurring end-of-month events, autopilot queries) — audited with
    /// <c>UserId = null</c>, so the <c>ck_sync_audit_scope</c> constraint is satisfied with the site scope.
    /// </summary>
    public static SmsActionContext System { get; } = new(0, UserRole.Admin, Guid.Empty);

    /// <summary>
    /// Any context with UserId 0 counts as system, whatever its role or workstation.
    /// </summary>
    public bool IsSystem => UserId == 0;

    /// <summary>
    /// System actions audit with a null user rather than 0; every other context passes its UserId
    /// through unchanged.
    /// </summary>
    public int? AuditUserId => IsSystem ? null : UserId;
}
