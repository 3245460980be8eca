/*
 * Exposes the patient imaging HTTP API by mapping routes onto IImagingService for gallery listing,
 * consultation options, raw-body upload, original and thumbnail file streaming, metadata update,
 * delete and restore. Every route requires a permission on module M11: read-only for reads, record
 * management for writes. Handlers fill in defaults for absent query values and call the service.
 * They turn its status-bearing result into a success response or a problem response. Write
 * handlers first build an action context from the caller's session and stop with a session-expired
 * problem when there is none.
 */
using SelvoMex.Domain.Contracts.Imaging;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Imaging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SelvoMex.Server.Endpoints;

/// <summary>M11 Imaging linear API contract.</summary>
public static class ImagesEndpoints
{
    private const string PatientImagesRoute = "/api/patients/{patientId:int}/images";
    private const string ImagesRoute = "/api/images";
    private const string ImagingModule = "M11";
    /// <summary>
    /// Extra allowance added to the upload cap when the body limit is set, giving 50 MiB + 64 KiB =
    /// 52,428,800 + 65,536 = 52,494,336 bytes for the request body as a whole.
    /// </summary>
    private const long BodyLimitMargin = 64 * 1024;
    private const long MaxUploadBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Used when the query omits pageSize; page likewise defaults to 1, and neither value is
    /// range-checked here, so 0 or negative values reach the service unchanged.
    /// </summary>
    private const int DefaultPageSize = 60;

    public static void MapImagesEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet(PatientImagesRoute, GetGalleryAsync)
            .RequirePermission(ImagingModule, AccessLevel.ReadOnly);

        app.MapGet($"{PatientImagesRoute}/consultations", GetConsultationOptionsAsync)
            .RequirePermission(ImagingModule, AccessLevel.ReadOnly);

        // The size limit is attached as endpoint metadata rather than checked in the handler,
        // which streams the raw request body straight to the service.
        app.MapPost(PatientImagesRoute, ImportAsync)
            .RequirePermission(ImagingModule, AccessLevel.RecordManagement)
            .WithMetadata(new ImageBodyLimit(MaxUploadBytes + BodyLimitMargin));

        // Doubled braces in the interpolated string emit a literal {imageId:int} route parameter,
        // so non-integer ids do not match this route.
        app.MapGet($"{ImagesRoute}/{{imageId:int}}/content", GetOriginalAsync)
            .RequirePermission(ImagingModule, AccessLevel.ReadOnly);

        app.MapGet($"{ImagesRoute}/{{imageId:int}}/thumbnail", GetThumbnailAsync)
            .RequirePermission(ImagingModule, AccessLevel.ReadOnly);

        app.MapPut($"{ImagesRoute}/{{imageId:int}}", UpdateAsync)
            .RequirePermission(ImagingModule, AccessLevel.RecordManagement);

        app.MapDelete($"{ImagesRoute}/{{imageId:int}}", DeleteAsync)
            .RequirePermission(ImagingModule, AccessLevel.RecordManagement);

        app.MapPost($"{ImagesRoute}/{{imageId:int}}/restore", RestoreAsync)
            .RequirePermission(ImagingModule, AccessLevel.RecordManagement);
    }

    private static async Task<IResult> GetGalleryAsync(
        int patientId,
        ImageType? type,
        int? toothNumber,
        DateOnly? from,
        DateOnly? to,
        bool? deleted,
        int? page,
        int? pageSize,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        // An omitted deleted flag becomes false before it goes into the filter together with type,
        // tooth number and date range.
        var result = await imaging.GetGalleryAsync(
            patientId,
            new PatientImageFilter(type, toothNumber, from, to, deleted ?? false),
            page ?? 1,
            pageSize ?? DefaultPageSize,
            cancellationToken).ConfigureAwait(false);
        return ToResult(result);
    }

    private static async Task<IResult> GetConsultationOptionsAsync(
        int patientId,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        var result = await imaging.GetConsultationOptionsAsync(patientId, cancellationToken)
            .ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>
    /// The image metadata binds from the query string and the image bytes are the unparsed request
    /// body, not a multipart form field.
    /// </summary>
    private static async Task<IResult> ImportAsync(
        int patientId,
        ImageType type,
        DateOnly capturedDate,
        int? toothNumber,
        int? consultationId,
        string? notes,
        HttpContext context,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        // Checked before the service is called, so a request without a session never starts
        // reading the upload body.
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var request = new ImportPatientImageRequest(
            type,
            capturedDate,
            toothNumber,
            consultationId,
            notes);
        var result = await imaging.ImportAsync(
            patientId,
            context.Request.Body,
            request,
            actionContext,
            cancellationToken).ConfigureAwait(false);
        return ToResult(result);
    }

    private static async Task<IResult> GetOriginalAsync(
        int imageId,
        bool? deleted,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        var result = await imaging.OpenOriginalAsync(imageId, deleted ?? false, cancellationToken)
            .ConfigureAwait(false);
        // Originals allow range requests so clients can fetch partial content; thumbnails are
        // always served whole.
        return ToFileResult(result, enableRangeProcessing: true);
    }

    private static async Task<IResult> GetThumbnailAsync(
        int imageId,
        bool? deleted,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        var result = await imaging.OpenThumbnailAsync(imageId, deleted ?? false, cancellationToken)
            .ConfigureAwait(false);
        return ToFileResult(result, enableRangeProcessing: false);
    }

    private static async Task<IResult> UpdateAsync(
        int imageId,
        UpdatePatientImageRequest request,
        HttpContext context,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await imaging.UpdateAsync(imageId, request, actionContext, cancellationToken)
            .ConfigureAwait(false);
        return ToResult(result);
    }

    private static async Task<IResult> DeleteAsync(
        int imageId,
        HttpContext context,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await imaging.DeleteAsync(imageId, actionContext, cancellationToken)
            .ConfigureAwait(false);
        // Delete has no payload to return, so success maps to 204 No Content instead of going
        // through ToResult.
        return result.Status == ImagingOperationStatus.Success
            ? Results.NoContent()
            : ImagingProblemResults.ToProblem(result);
    }

    private static async Task<IResult> RestoreAsync(
        int imageId,
        HttpContext context,
        IImagingService imaging,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await imaging.RestoreAsync(imageId, actionContext, cancellationToken)
            .ConfigureAwait(false);
        return ToResult(result);
    }

    /// <summary>
    /// Success becomes 200 with Value, whatever it holds; any other status is handed to
    /// ImagingProblemResults to choose the problem response.
    /// </summary>
    private static IResult ToResult<TValue>(ImagingOperationResult<TValue> result)
        => result.Status == ImagingOperationStatus.Success
            ? Results.Ok(result.Value)
            : ImagingProblemResults.ToProblem(result);

    private static IResult ToFileResult(
        ImagingOperationResult<PatientImageFileDto> result,
        bool enableRangeProcessing)
    {
        // A result whose value is null is also sent to the problem path, even when its status
        // reports success.
        if (result.Status != ImagingOperationStatus.Success || result.Value is not { } file)
        {
            return ImagingProblemResults.ToProblem(result);
        }

        // The file is served from its stored path. Last-modified comes from the file's write time.
        // The SHA-256 is wrapped in quotes because the ETag header syntax requires a quoted
        // string, and together these two values allow conditional requests.
        return Results.File(
            file.FullPath,
            file.ContentType,
            fileDownloadName: null,
            lastModified: file.LastWriteUtc,
            entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue(
                $"\"{file.Sha256}\""),
            enableRangeProcessing: enableRangeProcessing);
    }

    /// <summary>
    /// Copies the user, role and workstation from the request session, returning null when no
    /// session is attached so callers can reply with a session-expired problem.
    /// </summary>
    private static ImagingActionContext? GetActionContext(HttpContext context)
    {
        var session = context.GetSession();
        return session is null
            ? null
            : new ImagingActionContext(
                session.UserId,
                session.Role,
                session.WorkstationId);
    }
}
