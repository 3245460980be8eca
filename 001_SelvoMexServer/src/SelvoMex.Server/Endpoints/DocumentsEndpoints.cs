/*
 * Exposes the document HTTP API under one base route: preview, emission, reprint, recording an
 * output, uploading and downloading the archived file, and listing a patient's documents. Each
 * route requires a permission on the same module, at View or Save level. Handlers only bind
 * request values and delegate to IDocumentService. They turn its status-bearing results into 200
 * with a value or 204 on success, and into a problem response otherwise. Emit, output recording
 * and archive upload stop early with a session-expired problem when the request has no session.
 */
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Documents;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SelvoMex.Server.Endpoints;

public static class DocumentsEndpoints
{
    private const string BaseRoute = "/api/documents";
    private const string PatientModule = "M01";
    /// <summary>
    /// Page size used by the patient listing when the query omits pageSize.
    /// </summary>
    private const int DefaultPageSize = 50;

    public static void MapDocumentsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost($"{BaseRoute}/preview", PreviewAsync)
            .RequirePermission(PatientModule, AccessLevel.View);
        app.MapPost($"{BaseRoute}/emit", EmitAsync)
            .RequirePermission(PatientModule, AccessLevel.Save);
        app.MapGet($"{BaseRoute}/{{documentId:int}}/reprint", ReprintAsync)
            .RequirePermission(PatientModule, AccessLevel.View);
        app.MapPost($"{BaseRoute}/{{documentId:int}}/output", RecordOutputAsync)
            .RequirePermission(PatientModule, AccessLevel.View);
        // Minimal APIs validate antiforgery by default for form-bound parameters such as
        // IFormFile, so this multipart upload route opts out explicitly.
        app.MapPost($"{BaseRoute}/{{documentId:int}}/file", SaveArchiveAsync)
            .RequirePermission(PatientModule, AccessLevel.Save)
            .DisableAntiforgery();
        app.MapGet($"{BaseRoute}/{{documentId:int}}/file", GetArchiveAsync)
            .RequirePermission(PatientModule, AccessLevel.View);
        app.MapGet($"{BaseRoute}/patient/{{patientId:int}}", ListForPatientAsync)
            .RequirePermission(PatientModule, AccessLevel.View);
    }

    private static async Task<IResult> PreviewAsync(
        DocumentPreviewRequest request,
        HttpContext context,
        IDocumentService documents,
        CancellationToken cancellationToken)
    {
        // Unlike the other handlers with a context, this one passes the context even when it is
        // null, so a preview is built without a session check here.
        return ToResult(await documents.BuildPreviewAsync(request, cancellationToken, GetActionContext(context)));
    }

    private static async Task<IResult> EmitAsync(
        DocumentEmissionRequest request,
        HttpContext context,
        IDocumentService documents,
        CancellationToken cancellationToken)
    {
        DocumentActionContext? actionContext = GetActionContext(context);
        // Checking the session before calling the service means no emission is attempted without a
        // user, role and workstation to attribute it to.
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await documents.EmitAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> ReprintAsync(
        int documentId,
        Language? language,
        IDocumentService documents,
        CancellationToken cancellationToken)
    {
        // A missing language query value arrives as null and is passed through unchanged.
        return ToResult(await documents.BuildReprintAsync(documentId, language, cancellationToken));
    }

    private static async Task<IResult> RecordOutputAsync(
        int documentId,
        DocumentOutputKind kind,
        HttpContext context,
        IDocumentService documents,
        CancellationToken cancellationToken)
    {
        DocumentActionContext? actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        DocumentOperationResult result = await documents.RecordOutputAsync(documentId, kind, actionContext, cancellationToken);
        // Recording an output returns no body, so success maps to 204 rather than going through
        // ToResult.
        return result.Status == DocumentOperationStatus.Success
            ? Results.NoContent()
            : DocumentProblemResults.ToProblem(result);
    }

    private static async Task<IResult> SaveArchiveAsync(
        int documentId,
        IFormFile file,
        HttpContext context,
        IDocumentService documents,
        CancellationToken cancellationToken)
    {
        // Throws when the form carries no file field to bind.
        ArgumentNullException.ThrowIfNull(file);
        DocumentActionContext? actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The stream is disposed when this method returns, so the service must finish reading it
        // before its task completes.
        await using Stream content = file.OpenReadStream();
        DocumentOperationResult result = await documents.SaveArchiveAsync(documentId, content, actionContext, cancellationToken);
        return result.Status == DocumentOperationStatus.Success
            ? Results.NoContent()
            : DocumentProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GetArchiveAsync(
        int documentId,
        IDocumentService documents,
        CancellationToken cancellationToken)
    {
        DocumentArchiveFile? file = await documents.OpenArchiveAsync(documentId, cancellationToken);
        // A null archive maps to 404. Otherwise the bytes are returned as a PDF with FileName as
        // the download name in Content-Disposition.
        return file is null
            ? Results.NotFound()
            : Results.Bytes(file.Content, "application/pdf", file.FileName);
    }

    private static async Task<IResult> ListForPatientAsync(
        int patientId,
        DocumentType[] types,
        int? page,
        int? pageSize,
        IDocumentService documents,
        CancellationToken cancellationToken)
    {
        PagedResult<PrintableDocumentRowDto> result = await documents.ListForPatientAsync(
            patientId,
            types,
            page ?? 1,
            pageSize ?? DefaultPageSize,
            cancellationToken);
        return Results.Ok(result);
    }

    /// <summary>
    /// Shared mapping for value-returning operations: on Success, the 200 body is result.Value; any
    /// other status is translated by DocumentProblemResults.
    /// </summary>
    private static IResult ToResult<TValue>(DocumentOperationResult<TValue> result)
    {
        return result.Status == DocumentOperationStatus.Success
            ? Results.Ok(result.Value)
            : DocumentProblemResults.ToProblem(result);
    }

    private static DocumentActionContext? GetActionContext(HttpContext context)
    {
        // Returns null when no session is attached. Callers treat that as an expired session,
        // except preview.
        var session = context.GetSession();
        return session is null
            ? null
            : new DocumentActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
