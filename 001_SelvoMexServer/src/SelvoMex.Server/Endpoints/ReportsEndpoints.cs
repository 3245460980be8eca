/*
 * Exposes reports by code. A GET runs a report with optional query-string filters, and a POST to
 * the export sub-route only records that an export happened. Both handlers resolve the route code
 * through ReportCatalog.Parse first and answer 404 for an unknown code before looking at the
 * session. They then build a ReportActionContext from the session, or return session-expired. A
 * Succeeded result becomes 200 with the report, or 204 for the export, and any other status goes
 * to ReportProblemResults.ToProblem. Both routes need only Inquiry on module M14.
 */
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Reports;
using SelvoMex.Services.Security;
using Microsoft.AspNetCore.Http;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// Endpointi modula M14 — Izvještaji: jedna ruta po izvještaju (`{code}`)
/// pod /api/reports, uz privilegiju „Pregled" modula.
/// </summary>
public static class ReportsEndpoints
{
    /// <summary>
    /// Only the export route uses this constant; the report GET route spells "/api/reports/{code}"
    /// out literally.
    /// </summary>
    private const string BaseRoute = "/api/reports";

    // Perimetar modula: Pregled za izvršavanje izvještaja i bilježenje izvoza.
    private const string ReportsModule = "M14";

    /// <summary>Registruje M14 endpointe.</summary>
    public static void MapReportsEndpoints(this IEndpointRouteBuilder app)
    {
        // Throws before any route is mapped when the builder is null.
        ArgumentNullException.ThrowIfNull(app);

        // Izvršavanje izvještaja — rutni parametar `{code}`; svi filteri su
        // opcioni parametri upita.
        app.MapGet("/api/reports/{code}", GetReportAsync)
            .RequirePermission(ReportsModule, AccessLevel.Inquiry);

        // Izvoz — ovdje se samo bilježi da je izvoz izvršen.
        app.MapPost($"{BaseRoute}/{{code}}/export", RecordExportAsync)
            .RequirePermission(ReportsModule, AccessLevel.Inquiry);
    }

    /// <summary>
    /// Izvršava izvještaj zadan kodom; nepoznat kod daje 404.
    /// </summary>
    private static async Task<IResult> GetReportAsync(
        string code,
        DateTime? from,
        DateTime? to,
        ReportGranularity? granularity,
        int? categoryId,
        int? supplierId,
        ReportTab? tab,
        PaymentMethod? paymentMethod,
        int? practitionerId,
        ActCategory? actCategory,
        DebtAgeBucket? ageBucket,
        long? minBalanceCts,
        int? laboratoryId,
        WorkOrderStatus? workOrderStatus,
        int? stockItemId,
        HttpContext context,
        IReportService reports,
        CancellationToken cancellationToken)
    {
        // The pattern treats a null parse result as an unknown code, so the request gets 404 even
        // when it has no session.
        if (ReportCatalog.Parse(code) is not { } parsed)
        {
            return TypedResults.NotFound();
        }

        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // from and to are bound as DateTime but keep only their date part: any time of day on the
        // same day gives the same DateOnly, and a missing value stays null. The other filters pass
        // through unchanged, and the service decides which ones apply to the parsed report.
        var query = new ReportQueryDto(
            From: from is { } fromValue ? DateOnly.FromDateTime(fromValue) : null,
            To: to is { } toValue ? DateOnly.FromDateTime(toValue) : null,
            Granularity: granularity,
            CategoryId: categoryId,
            SupplierId: supplierId,
            Tab: tab,
            PaymentMethod: paymentMethod,
            PractitionerId: practitionerId,
            ActCategory: actCategory,
            AgeBucket: ageBucket,
            MinBalanceCts: minBalanceCts,
            LaboratoryId: laboratoryId,
            WorkOrderStatus: workOrderStatus,
            StockItemId: stockItemId);

        // The service receives the parsed report identifier, not the raw route string.
        var result = await reports.GetReportAsync(parsed, query, session, cancellationToken);
        return result.Status == ReportOperationStatus.Succeeded
            ? TypedResults.Ok(result.Value)
            : ReportProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Bilježi izvoz izvještaja; sadržaj izvoza ne prolazi kroz ovaj endpoint.
    /// </summary>
    private static async Task<IResult> RecordExportAsync(
        string code,
        HttpContext context,
        IReportService reports,
        CancellationToken cancellationToken)
    {
        // The same order as the report GET: the code is resolved first, then the session is
        // checked.
        if (ReportCatalog.Parse(code) is not { } parsed)
        {
            return TypedResults.NotFound();
        }

        var session = GetActionContext(context);
        if (session is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Only the report identifier and the session reach the service; no export content is read
        // from the request.
        var result = await reports.RecordExportAsync(parsed, session, cancellationToken);
        return result.Status == ReportOperationStatus.Succeeded
            ? TypedResults.NoContent()
            : ReportProblemResults.ToProblem(result);
    }

    /// <summary>Korisnik, uloga i radna stanica iz sesije, za servis.</summary>
    private static ReportActionContext? GetActionContext(HttpContext context)
    {
        // A null session becomes a null context, which both handlers turn into the session-expired
        // response.
        var session = context.GetSession();
        return session is null
            ? null
            : new ReportActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
