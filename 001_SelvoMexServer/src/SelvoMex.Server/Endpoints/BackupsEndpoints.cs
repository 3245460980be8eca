/*
 * Maps the backup and restore HTTP routes of permission module M17: manual backup, history,
 * restore candidates, restore validation and the restore itself. Handlers that act on data first
 * read the session from the HttpContext and answer session-expired when there is none. A manual
 * backup is delegated to BackupRunner and then recorded as an audit row, saved through the same
 * database context, before the DTO is returned. A restore hands a SettingActionContext built from
 * the session to the restore service and maps its status to a response.
 */
using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Backups;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Backups;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Backup;
using SelvoMex.Services.Security;
using SelvoMex.Services.Settings;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Server.Endpoints;

public static class BackupsEndpoints
{
    // Gestion et réinitialisation (M17) : sauvegarde manuelle, historique, restauration.
    // Les lectures exigent le M17 à Read, les actions le M17 à Write.

    private const int DefaultHistoryLimit = 30;
    /// <summary>
    /// Action label stored on the audit row written after a manual backup run that returned an
    /// entity.
    /// </summary>
    private const string BackupCreateAction = "Create";

    public static void MapBackupsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/backups", TriggerBackupAsync).RequirePermission("M17", AccessLevel.Write);
        app.MapGet("/api/backups", GetHistoryAsync).RequirePermission("M17", AccessLevel.Read);

        // Restauration.
        app.MapGet("/api/restore/candidates", GetRestoreCandidatesAsync).RequirePermission("M17", AccessLevel.Read);
        // Validation is a POST because it carries a body, yet it only needs Read, so a user can
        // check a restore request without the Write right that the actual restore demands.
        app.MapPost("/api/restore/validate", ValidateRestoreAsync).RequirePermission("M17", AccessLevel.Read);
        app.MapPost("/api/restore", RestoreAsync).RequirePermission("M17", AccessLevel.Write);
    }

    private static async Task<IResult> GetRestoreCandidatesAsync(IRestoreService restore, CancellationToken cancellationToken)
        => Results.Ok(await restore.ListCandidatesAsync(cancellationToken));

    private static async Task<IResult> ValidateRestoreAsync(
        ValidateRestoreRequest request, IRestoreService restore, CancellationToken cancellationToken)
        => Results.Ok(await restore.ValidateAsync(request, cancellationToken));

    private static async Task<IResult> RestoreAsync(
        RestoreRequest request, HttpContext context, IRestoreService restore, CancellationToken cancellationToken)
    {
        SessionTicket? session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The session's user, role and workstation go to the service as the actor; any non-Success
        // status is turned into a problem response by SettingProblemResults.
        SettingOperationResult<RestoreReportDto> result =
            await restore.RestoreAsync(request, new SettingActionContext(session.UserId, session.Role, session.WorkstationId), cancellationToken);
        return result.Status == SettingOperationStatus.Success
            ? Results.Ok(result.Value)
            : SettingProblemResults.ToProblem(result);
    }

    private static async Task<IResult> TriggerBackupAsync(
        HttpContext context, BackupRunner backupRunner, SelvoMexDbContext db, IClock clock, CancellationToken cancellationToken)
    {
        SessionTicket? session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // A concurrent run comes back as AlreadyRunning and becomes a 409 with error code
        // ERR-M17-06; every other outcome goes on to the entity check below.
        BackupRunResult run = await backupRunner.RunAsync(BackupTrigger.Manual, cancellationToken);
        if (run.Outcome == BackupRunOutcome.AlreadyRunning)
        {
            return ProblemResults.Create(StatusCodes.Status409Conflict, "ERR-M17-06", null);
        }

        Backup? backup = run.Backup;
        if (backup is null)
        {
            // Contrat interne violé (résultat sans entité) : 500 nue.
            return Results.StatusCode(StatusCodes.Status500InternalServerError);
        }

        // Apart from AlreadyRunning, the outcome is not checked, so the audit row and the 200
        // response follow for any run that returned an entity; the DTO's Success and ErrorMessage
        // fields tell the caller how the run went.
        db.AuditLogs.Add(new AuditLog
        {
            EntityType = "Backup",
            EntityId = backup.Id.ToString(CultureInfo.InvariantCulture),
            Action = BackupCreateAction,
            UserId = session.UserId,
            WorkstationId = session.WorkstationId.ToString(),
            OccurredAtUtc = clock.UtcNow
        });
        await db.SaveChangesAsync(cancellationToken);

        return Results.Ok(ToDto(backup));
    }

    /// <summary>
    /// A missing limit falls back to 30; any value that is supplied, zero or negative included,
    /// reaches the service unchanged.
    /// </summary>
    private static async Task<IResult> GetHistoryAsync(
        IBackupService backupService, int? limit, CancellationToken cancellationToken)
        => Results.Ok(await backupService.GetHistoryAsync(limit ?? DefaultHistoryLimit, cancellationToken));

    private static BackupDto ToDto(Backup backup) => new(
        backup.Id, backup.StartedAtUtc, backup.FinishedAtUtc, backup.Success, backup.TriggeredBy, backup.LocalPath,
        backup.ExternalPath, backup.SizeBytes, backup.ErrorMessage);
}
