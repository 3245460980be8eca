/*
 * Exposes the HTTP routes for patient records, consultations, medical histories, the odontogram
 * and a few lookup lists, gating each route on module "M01" at Read or Write level, except the
 * wilaya list, which needs only a session. Data-changing handlers first turn the request's session
 * into a PatientActionContext, return a session-expired problem when there is none, then delegate
 * to IPatientService and map any non-Ok status through ToProblem. Read handlers pass the service
 * result straight to Results.Ok, adding a 404 only where the service can return null. The
 * open-on-doctor and wilaya handlers skip the service and query SelvoMexDbContext directly.
 */
using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Patients;
using SelvoMex.Services.Security;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Server.Endpoints;

public static class PatientsEndpoints
{
    /// <summary>
    /// Extension on the route builder, called once at startup. The {id:int} and {fdi:int}
    /// constraints mean a non-integer segment never matches a route, so handlers always receive
    /// parsed ints. Note that the consultation and medical-history update/delete routes take the
    /// record's own id, not a patient id.
    /// </summary>
    public static void MapPatientsEndpoints(this IEndpointRouteBuilder app)
    {
        // -- M01 Patients ---------------------------------------------------
        app.MapGet("/api/patients", SearchPatientsAsync).RequirePermission("M01", AccessLevel.Read);
        app.MapPost("/api/patients", CreatePatientAsync).RequirePermission("M01", AccessLevel.Write);
        app.MapGet("/api/patients/{id:int}", GetPatientAsync).RequirePermission("M01", AccessLevel.Read);
        app.MapPut("/api/patients/{id:int}", UpdatePatientAsync).RequirePermission("M01", AccessLevel.Write);
        app.MapDelete("/api/patients/{id:int}", DeletePatientAsync).RequirePermission("M01", AccessLevel.Write);
        app.MapGet("/api/patients/{id:int}/summary", GetPatientSummaryAsync).RequirePermission("M01", AccessLevel.Read);

        app.MapGet("/api/patients/{id:int}/consultations", GetConsultationsAsync).RequirePermission("M01", AccessLevel.Read);
        app.MapPost("/api/patients/{id:int}/consultations", CreateConsultationAsync).RequirePermission("M01", AccessLevel.Write);
        // Reuses CreateConsultationRequest as the update body, and the id here is the
        // consultation's id.
        app.MapPut("/api/consultations/{id:int}", UpdateConsultationAsync).RequirePermission("M01", AccessLevel.Write);

        app.MapGet("/api/patients/{id:int}/medical-histories", GetMedicalHistoriesAsync).RequirePermission("M01", AccessLevel.Read);
        app.MapPost("/api/patients/{id:int}/medical-histories", CreateMedicalHistoryAsync).RequirePermission("M01", AccessLevel.Write);
        app.MapDelete("/api/medical-histories/{id:int}", DeleteMedicalHistoryAsync).RequirePermission("M01", AccessLevel.Write);

        // -- Odontogram -------------------------------------------------------
        app.MapGet("/api/patients/{id:int}/odontogram", GetOdontogramAsync).RequirePermission("M01", AccessLevel.Read);
        app.MapGet("/api/patients/{id:int}/teeth/{fdi:int}/history", GetToothHistoryAsync).RequirePermission("M01", AccessLevel.Read);
        // The same fdi segment as the history route, but this handler does no FdiToothNumber check
        // of its own before calling the service.
        app.MapPut("/api/patients/{id:int}/teeth/{fdi:int}", UpdateToothStateAsync).RequirePermission("M01", AccessLevel.Write);

        // -- M01 notification-pattern: open the patient file on every doctor -
        app.MapPost("/api/patients/{id:int}/open-on-doctor", OpenOnDoctorAsync).RequirePermission("M01", AccessLevel.Read);

        // -- lookups ---------------------------------------------------------
        app.MapGet("/api/dental-acts", SearchDentalActsAsync).RequirePermission("M01", AccessLevel.Read);
        app.MapGet("/api/practitioners", GetPractitionersAsync).RequirePermission("M01", AccessLevel.Read);
        // The wilaya code is not a stored column: it is the Id formatted as two digits.
        app.MapGet("/api/wilayas", GetWilayasAsync).RequireSession();
    }

    /// <summary>
    /// Missing query parameters default to page 1 and page size 50 before reaching the service. q
    /// stays null when absent, and the values are passed on without range checks here.
    /// </summary>
    private static async Task<IResult> SearchPatientsAsync(
        IPatientService patientService, string? q, int? page, int? pageSize, CancellationToken cancellationToken)
        => Results.Ok(await patientService.SearchAsync(q, page ?? 1, pageSize ?? 50, cancellationToken));

    private static async Task<IResult> GetPatientAsync(int id, IPatientService patientService, CancellationToken cancellationToken)
    {
        var patient = await patientService.GetAsync(id, cancellationToken);
        // The service returns null for an unknown id, which becomes a 404 with no body.
        return patient is null ? Results.NotFound() : Results.Ok(patient);
    }

    /// <summary>
    /// The summary route returns exactly the same payload as the plain patient GET, since it calls
    /// the same handler.
    /// </summary>
    private static Task<IResult> GetPatientSummaryAsync(int id, IPatientService patientService, CancellationToken cancellationToken)
        => GetPatientAsync(id, patientService, cancellationToken);

    private static async Task<IResult> CreatePatientAsync(
        CreatePatientRequest request, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.CreateAsync(request, session, cancellationToken);
        // Only an Ok status yields 200 with result.Value. Every other status goes through
        // ToProblem, so new statuses need handling there rather than here.
        return result.Status == PatientOperationStatus.Ok ? Results.Ok(result.Value) : ToProblem(result);
    }

    private static async Task<IResult> UpdatePatientAsync(
        int id, UpdatePatientRequest request, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.UpdateAsync(id, request, session, cancellationToken);
        return result.Status == PatientOperationStatus.Ok ? Results.Ok(result.Value) : ToProblem(result);
    }

    private static async Task<IResult> DeletePatientAsync(
        int id, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.DeleteAsync(id, session, cancellationToken);
        // A successful delete answers 204 with no body, unlike create and update, which return the
        // stored value.
        return result.Status == PatientOperationStatus.Ok ? Results.NoContent() : ToProblem(result);
    }

    /// <summary>
    /// Whatever the service returns, even for an unknown patient id, is wrapped in 200; there is no
    /// null-to-404 step.
    /// </summary>
    private static async Task<IResult> GetConsultationsAsync(int id, IPatientService patientService, CancellationToken cancellationToken)
        => Results.Ok(await patientService.GetConsultationsAsync(id, cancellationToken));

    private static async Task<IResult> CreateConsultationAsync(
        int id, CreateConsultationRequest request, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.CreateConsultationAsync(id, request, session, cancellationToken);
        return result.Status == PatientOperationStatus.Ok ? Results.Ok(result.Value) : ToProblem(result);
    }

    private static async Task<IResult> UpdateConsultationAsync(
        int id, CreateConsultationRequest request, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.UpdateConsultationAsync(id, request, session, cancellationToken);
        return result.Status == PatientOperationStatus.Ok ? Results.Ok(result.Value) : ToProblem(result);
    }

    private static async Task<IResult> GetMedicalHistoriesAsync(int id, IPatientService patientService, CancellationToken cancellationToken)
        => Results.Ok(await patientService.GetMedicalHistoriesAsync(id, cancellationToken));

    private static async Task<IResult> CreateMedicalHistoryAsync(
        int id, CreateMedicalHistoryRequest request, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.CreateMedicalHistoryAsync(id, request, session, cancellationToken);
        return result.Status == PatientOperationStatus.Ok ? Results.Ok(result.Value) : ToProblem(result);
    }

    private static async Task<IResult> DeleteMedicalHistoryAsync(
        int id, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.DeleteMedicalHistoryAsync(id, session, cancellationToken);
        return result.Status == PatientOperationStatus.Ok ? Results.NoContent() : ToProblem(result);
    }

    private static async Task<IResult> GetOdontogramAsync(int id, IPatientService patientService, CancellationToken cancellationToken)
    {
        var odontogram = await patientService.GetOdontogramAsync(id, cancellationToken);
        return odontogram is null ? Results.NotFound() : Results.Ok(odontogram);
    }

    private static async Task<IResult> GetToothHistoryAsync(int id, int fdi, IPatientService patientService, CancellationToken cancellationToken)
    {
        // An fdi outside the valid FDI tooth numbers is rejected with 400 and code ERR-M01-05 and
        // no detail, before the service is called.
        if (!FdiToothNumber.IsValid(fdi))
        {
            return ProblemResults.Create(StatusCodes.Status400BadRequest, "ERR-M01-05", null);
        }

        return Results.Ok(await patientService.GetToothHistoryAsync(id, fdi, cancellationToken));
    }

    private static async Task<IResult> UpdateToothStateAsync(
        int id, int fdi, UpdateToothStateRequest request, HttpContext context, IPatientService patientService, CancellationToken cancellationToken)
    {
        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await patientService.UpdateToothStateAsync(id, fdi, request, session, cancellationToken);
        return result.Status == PatientOperationStatus.Ok ? Results.Ok(result.Value) : ToProblem(result);
    }

    /// <summary>
    /// Uses the raw session rather than GetActionContext because only the workstation id is needed.
    /// The route requires just Read permission, since it changes no stored data.
    /// </summary>
    private static async Task<IResult> OpenOnDoctorAsync(
        int id, HttpContext context, SelvoMexDbContext db, IEventBroadcaster eventBroadcaster, IClock clock, CancellationToken cancellationToken)
    {
        var session = context.GetSession();
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The existence check keeps an event for a nonexistent patient from ever being broadcast.
        var exists = await db.Patients.AnyAsync(p => p.Id == id, cancellationToken);
        if (!exists)
        {
            return Results.NotFound();
        }

        // The event gets a fresh Guid, the injected clock's time, the sending workstation, the
        // patient id and Doctor as the target role.
        await eventBroadcaster.BroadcastAsync(
            new PatientFileOpened(Guid.NewGuid(), clock.UtcNow, session.WorkstationId, id, WorkstationRole.Doctor),
            cancellationToken);

        // 202 is returned only after the broadcast call has completed.
        return Results.Accepted();
    }

    private static async Task<IResult> SearchDentalActsAsync(IPatientService patientService, string? q, CancellationToken cancellationToken)
        => Results.Ok(await patientService.SearchDentalActsAsync(q, cancellationToken));

    private static async Task<IResult> GetPractitionersAsync(IPatientService patientService, CancellationToken cancellationToken)
        => Results.Ok(await patientService.GetPractitionersAsync(cancellationToken));

    /// <summary>Row read from the wilaya table; the code is derived from Id
    /// rather than read from a column.</summary>
    private sealed record WilayaRow(int Id, string NameFr, string NameAr);

    /// <summary>
    /// Pads to at least two digits: Id 5 gives "05" and Id 16 gives "16". Id 123 would give "123",
    /// because the format does not truncate.
    /// </summary>
    private const string WilayaCodeFormat = "00";

    private static async Task<IResult> GetWilayasAsync(SelvoMexDbContext db, CancellationToken cancellationToken)
    {
        // The query is read-only, so tracking is off. The projection reads only Id and the two
        // names, and ordering by Id makes the derived codes come out ascending.
        var wilayas = await db.Wilayas.AsNoTracking()
            .OrderBy(w => w.Id)
            .Select(w => new WilayaRow(w.Id, w.NameFr, w.NameAr))
            .ToListAsync(cancellationToken);

        // The code is formatted in memory after materialization, so the database query stays a
        // plain projection. InvariantCulture keeps the digits independent of the server's culture.
        return Results.Ok(wilayas.ConvertAll(w => new WilayaDto(
            w.Id,
            w.Id.ToString(WilayaCodeFormat, CultureInfo.InvariantCulture),
            w.NameFr,
            w.NameAr)));
    }

    /// <summary>
    /// Returns null when the request carries no session, which every caller turns into a
    /// session-expired problem. Otherwise it copies user id, role and workstation id into the
    /// context passed to the service.
    /// </summary>
    private static PatientActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null ? null : new PatientActionContext(session.UserId, session.Role, session.WorkstationId);
    }

    /// <summary>
    /// The single mapping point from a failed PatientOperationResult to an HTTP problem, shared by
    /// every data-changing handler.
    /// </summary>
    private static IResult ToProblem(PatientOperationResult result) => PatientProblemResults.ToProblem(result);
}
