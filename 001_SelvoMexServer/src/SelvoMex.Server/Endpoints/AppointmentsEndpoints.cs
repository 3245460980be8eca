/*
 * Maps the appointment HTTP routes and the agenda route onto IAppointmentService, and guards each
 * one with a RequirePermission check at Query or Create level. Read handlers pass query-string
 * filters straight to the service and answer 200, or 404 when a single appointment is missing.
 * Write handlers first build an AppointmentActionContext from the request's session and answer
 * with a session-expired problem when there is no session. Only then do they call the service and
 * turn its operation result, through ToResult, into either 200 with the value or a problem
 * response.
 */
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Appointments;
using SelvoMex.Services.Security;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Endpoints;

public static class AppointmentsEndpoints
{
    /// <summary>
    /// Collection route shared by the list GET and the create POST.
    /// </summary>
    private const string AppointmentsRoute = "/api/appointments";
    /// <summary>
    /// The int constraint means a non-integer id segment never matches the single-appointment
    /// routes.
    /// </summary>
    private const string AppointmentRoute = "/api/appointments/{id:int}";

    /// <summary>
    /// Every route here uses the permission code "M02": Query for reads, and Create for all writes,
    /// including DELETE and the status change.
    /// </summary>
    public static void MapAppointmentsEndpoints(this IEndpointRouteBuilder app)
    {
        // -- CRUD de cita --------------------------------------------
        app
            .MapGet(AppointmentsRoute, GetAppointmentsAsync)
            .RequirePermission("M02", AccessLevel.Query);

        app
            .MapPost(AppointmentsRoute, CreateAppointmentAsync)
            .RequirePermission("M02", AccessLevel.Create);

        app
            .MapGet(AppointmentRoute, GetAppointmentAsync)
            .RequirePermission("M02", AccessLevel.Query);

        app
            .MapPut(AppointmentRoute, UpdateAppointmentAsync)
            .RequirePermission("M02", AccessLevel.Create);

        // DELETE does not remove anything here; it goes to the service's CancelAsync with an
        // optional reason.
        app
            .MapDelete(AppointmentRoute, CancelAppointmentAsync)
            .RequirePermission("M02", AccessLevel.Create);

        // Status changes use a POST sub-route of one appointment, separate from the PUT used for
        // full updates.
        app
            .MapPost("/api/appointments/{id:int}/status", ChangeAppointmentStatusAsync)
            .RequirePermission("M02", AccessLevel.Create);

        // -- Endpoint de agenda --------------------------------------
        app
            .MapGet("/api/agenda", GetAgendaAsync)
            .RequirePermission("M02", AccessLevel.Query);
    }

    /// <summary>
    /// Parameters that are not in the route bind from the query string. Every filter is nullable,
    /// so an omitted one reaches the service as null and the service decides what an open range
    /// means.
    /// </summary>
    private static async Task<IResult> GetAppointmentsAsync(
        IAppointmentService appointmentService,
        DateOnly? from,
        DateOnly? to,
        int? practitionerId,
        AppointmentStatus? status,
        CancellationToken cancellationToken) =>
        Results.Ok(await appointmentService.GetAppointmentsAsync(
            from, to, practitionerId, status, cancellationToken));

    private static async Task<IResult> GetAppointmentAsync(
        int id,
        IAppointmentService appointmentService,
        CancellationToken cancellationToken)
    {
        var appointment = await appointmentService.GetAppointmentAsync(id, cancellationToken);
        // A null from the service is the only not-found signal for this read.
        return appointment is null
            ? Results.NotFound()
            : Results.Ok(appointment);
    }

    private static async Task<IResult> GetAgendaAsync(
        IAppointmentService appointmentService,
        DateOnly? from,
        DateOnly? to,
        int? practitionerId,
        CancellationToken cancellationToken) =>
        Results.Ok(await appointmentService.GetAgendaAsync(
            from, to, practitionerId, cancellationToken));

    /// <summary>
    /// The body binds from JSON. The session is checked before the service call, so the service
    /// never receives a write without an acting user.
    /// </summary>
    private static async Task<IResult> CreateAppointmentAsync(
        CreateAppointmentRequest request,
        HttpContext context,
        IAppointmentService appointmentService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await appointmentService.CreateAsync(
            request, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateAppointmentAsync(
        int id,
        UpdateAppointmentRequest request,
        HttpContext context,
        IAppointmentService appointmentService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await appointmentService.UpdateAsync(
            id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// reason is not part of the route, so it binds from the query string (for example DELETE
    /// /api/appointments/7?reason=x). When it is absent, the service gets null.
    /// </summary>
    private static async Task<IResult> CancelAppointmentAsync(
        int id,
        HttpContext context,
        IAppointmentService appointmentService,
        string? reason,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await appointmentService.CancelAsync(
            id, reason, actionContext, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> ChangeAppointmentStatusAsync(
        int id,
        ChangeAppointmentStatusRequest request,
        HttpContext context,
        IAppointmentService appointmentService,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await appointmentService.ChangeStatusAsync(
            id, request, actionContext, cancellationToken);
        return ToResult(result);
    }

    // -- Helpers -----------------------------------------------------

    private static IResult ToResult<TValue>(AppointmentOperationResult<TValue> result)
    {
        // Every non-Ok status is handed whole to AppointmentProblemResults, which chooses the
        // problem response; Value is not read in that case.
        if (result.Status != AppointmentOperationStatus.Ok)
        {
            return AppointmentProblemResults.ToProblem(result);
        }

        // Successful writes all answer 200 with the value, so creation also returns 200 rather
        // than 201.
        return Results.Ok(result.Value);
    }

    /// <summary>
    /// Returns null when the request carries no session, and callers map that null to
    /// ProblemResults.SessionExpired. Only the user id, role and workstation id are copied from the
    /// session.
    /// </summary>
    private static AppointmentActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return null;
        }

        return new AppointmentActionContext(
            session.UserId, session.Role, session.WorkstationId);
    }
}
