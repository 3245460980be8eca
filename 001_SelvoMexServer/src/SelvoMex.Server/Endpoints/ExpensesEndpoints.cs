/*
 * Maps the HTTP routes for expense entries, attachments, categories, suppliers and recurring
 * expenses onto IExpenseService and IExpenseAttachmentService. Every route is gated by
 * RequirePermission on the same module code: reads at Query level and writes at Maintenance level.
 * Each Maintenance handler first builds an ExpenseActionContext from the session through
 * GetActionContext and returns SessionExpired without calling the service when there is none.
 * Operation results go through ToResult, which sends 200 with the value when the status is Applied
 * and a problem response from ExpenseProblemResults otherwise; the two delete routes send 204
 * instead. Date query values arrive as DateTime and are cut to their calendar day with
 * DateOnly.FromDateTime.
 */
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Expenses;

namespace SelvoMex.Server.Endpoints;

/// <summary>
/// Static holder for the MapExpenseEndpoints extension and its private handlers, which the
/// framework calls with route, query, body and injected service arguments.
/// </summary>
public static class ExpensesEndpoints
{
    /// <summary>
    /// Used only by the journal GET and the expense-create POST; every other route repeats
    /// "/api/expenses" as a literal, so changing this constant moves just those two.
    /// </summary>
    private const string BaseRoute = "/api/expenses";
    /// <summary>
    /// The module code is passed as-is to every RequirePermission call in this class, so all
    /// expense routes share one permission entry and differ only by access level.
    /// </summary>
    private const string ExpensesModule = "M08";

    /// <summary>
    /// Must be called on the app's route builder at startup; a null builder throws
    /// ArgumentNullException before any route is added.
    /// </summary>
    public static void MapExpenseEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        app.MapGet(BaseRoute, GetJournalAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);
        // The :int constraint means a non-numeric segment never matches this route, which is what
        // keeps literal segments such as "categories" or "suppliers" from being read as an expense
        // id.
        app.MapGet("/api/expenses/{expenseId:int}", GetExpenseAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);
        app.MapPost(BaseRoute, CreateAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPut("/api/expenses/{expenseId:int}", UpdateAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapDelete("/api/expenses/{expenseId:int}", DeleteAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        // Reversal is its own POST under the expense id and goes through the service's
        // ReverseAsync, not through UpdateAsync or DeleteAsync.
        app.MapPost("/api/expenses/{expenseId:int}/reverse", ReverseAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPost("/api/expenses/fixed-assets", CreateFixedAssetAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        // The handler binds an IFormFile, which in minimal APIs turns on antiforgery validation by
        // default; DisableAntiforgery turns it off for this route only, so multipart uploads are
        // accepted without an antiforgery token.
        app.MapPost("/api/expenses/{expenseId:int}/attachments", UploadAttachmentAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance)
            .DisableAntiforgery();
        // Attachment ids live in their own route space, so read and delete address an attachment
        // without its expense id, while upload needs the expense id.
        app.MapGet("/api/expenses/attachments/{attachmentId:int}", GetAttachmentAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);
        app.MapDelete("/api/expenses/attachments/{attachmentId:int}", DeleteAttachmentAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);

        app.MapGet("/api/expenses/categories", GetCategoriesAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);
        app.MapPost("/api/expenses/categories", CreateCategoryAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPut("/api/expenses/categories/{categoryId:int}", UpdateCategoryAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        // isActive is not in the template, so it binds from the query string; as a non-nullable
        // bool, a request without it fails binding with 400 before the handler runs. The same
        // holds for moveUp on the move route and for the other active toggles.
        app.MapPost("/api/expenses/categories/{categoryId:int}/active", SetCategoryActiveAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPost("/api/expenses/categories/{categoryId:int}/move", MoveCategoryAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);

        // Query-level read that returns the service's bool for a single entry date; the handler
        // does no other work.
        app.MapGet("/api/expenses/vat-visibility", GetVatVisibilityAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);

        app.MapGet("/api/expenses/suppliers", GetSuppliersAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);
        app.MapPost("/api/expenses/suppliers", CreateSupplierAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPut("/api/expenses/suppliers/{supplierId:int}", UpdateSupplierAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPost("/api/expenses/suppliers/{supplierId:int}/active", SetSupplierActiveAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        // fromDate and toDate bind from the query string in the same way as on the journal route.
        app.MapGet("/api/expenses/suppliers/{supplierId:int}/total", GetSupplierTotalAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);

        app.MapGet("/api/expenses/recurrences", GetRecurrencesAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);
        app.MapPost("/api/expenses/recurrences", CreateRecurrenceAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPut("/api/expenses/recurrences/{recurrenceId:int}", UpdateRecurrenceAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        app.MapPost("/api/expenses/recurrences/{recurrenceId:int}/active", SetRecurrenceActiveAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
        // The literal "pending" cannot collide with the recurrence id routes, because those only
        // use PUT and POST and carry the :int constraint.
        app.MapGet("/api/expenses/recurrences/pending", GetPendingRecurrencesAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Query);
        app.MapPost("/api/expenses/recurrences/confirm", ConfirmRecurrenceAsync)
           .RequirePermission(ExpensesModule, AccessLevel.Maintenance);
    }

    /// <summary>
    /// fromDate and toDate are non-nullable, so both must be in the query string; categoryId is
    /// nullable and arrives as null when omitted, and is passed on unchanged.
    /// </summary>
    private static async Task<IResult> GetJournalAsync(
        DateTime fromDate,
        DateTime toDate,
        int? categoryId,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        // FromDateTime drops the time part without any time-zone conversion, so a value at 23:30
        // keeps the day it was parsed on.
        var journal = await expenses.GetJournalAsync(
            DateOnly.FromDateTime(fromDate),
            DateOnly.FromDateTime(toDate),
            categoryId,
            cancellationToken);
        // The service returns the journal directly rather than an operation result, so there is no
        // status check and no problem path here.
        return Results.Ok(journal);
    }

    private static async Task<IResult> GetExpenseAsync(
        int expenseId,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        // Unlike the list routes, a single expense comes back as an operation result, so a status
        // other than Applied becomes a problem response in ToResult.
        var result = await expenses.GetExpenseAsync(expenseId, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> CreateAsync(
        SaveExpenseRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        // The session check runs before any service call, so an expired session leaves data
        // unchanged; the same pattern repeats in every write handler below.
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.CreateAsync(request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateAsync(
        int expenseId,
        SaveExpenseRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.UpdateAsync(expenseId, request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> DeleteAsync(
        int expenseId,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.DeleteAsync(expenseId, action, cancellationToken);
        // On Applied the result value is dropped and 204 is sent with no body; any other status is
        // passed whole to ExpenseProblemResults.
        return result.Status == ExpenseOperationStatus.Applied
            ? Results.NoContent()
            : ExpenseProblemResults.ToProblem(result);
    }

    private static async Task<IResult> ReverseAsync(
        int expenseId,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.ReverseAsync(expenseId, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> CreateFixedAssetAsync(
        CreateFixedAssetRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.CreateFixedAssetAsync(request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UploadAttachmentAsync(
        int expenseId,
        IFormFile file,
        HttpContext context,
        IExpenseAttachmentService attachments,
        CancellationToken cancellationToken)
    {
        // The file check comes before the session check, so a null file throws
        // ArgumentNullException even when the session is missing, instead of producing a problem
        // result.
        ArgumentNullException.ThrowIfNull(file);
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        // await using disposes the stream when the handler returns, so UploadAsync has to finish
        // reading it before its task completes.
        await using var content = file.OpenReadStream();
        // The file name is the one the client sent in the multipart part, passed on without any
        // change here.
        var result = await attachments.UploadAsync(expenseId, content, file.FileName, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> GetAttachmentAsync(
        int attachmentId,
        IExpenseAttachmentService attachments,
        CancellationToken cancellationToken)
    {
        // A null from OpenAsync becomes a bare 404 rather than a problem result; otherwise
        // Results.Bytes writes the content with its type and uses the file name as the download
        // name in Content-Disposition.
        var file = await attachments.OpenAsync(attachmentId, cancellationToken);
        return file is null
            ? Results.NotFound()
            : Results.Bytes(file.Content, file.ContentType, file.FileName);
    }

    private static async Task<IResult> DeleteAttachmentAsync(
        int attachmentId,
        HttpContext context,
        IExpenseAttachmentService attachments,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Same outcome mapping as DeleteAsync: 204 on Applied, a problem response for any other
        // status.
        var result = await attachments.DeleteAsync(attachmentId, action, cancellationToken);
        return result.Status == ExpenseOperationStatus.Applied
            ? Results.NoContent()
            : ExpenseProblemResults.ToProblem(result);
    }

    private static async Task<IResult> GetCategoriesAsync(
        bool? includeInactive,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        // An omitted includeInactive query value falls back to false; the suppliers and
        // recurrences lists use the same default.
        var categories = await expenses.GetCategoriesAsync(includeInactive ?? false, cancellationToken);
        return Results.Ok(categories);
    }

    private static async Task<IResult> CreateCategoryAsync(
        SaveExpenseCategoryRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.CreateCategoryAsync(request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateCategoryAsync(
        int categoryId,
        SaveExpenseCategoryRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.UpdateCategoryAsync(categoryId, request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> SetCategoryActiveAsync(
        int categoryId,
        bool isActive,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        // The service receives the requested state as given; whether setting an already active
        // category to active changes anything is decided in the service.
        var result = await expenses.SetCategoryActiveAsync(categoryId, isActive, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> MoveCategoryAsync(
        int categoryId,
        bool moveUp,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        // moveUp true or false picks the direction; the handler passes the flag on and sends back
        // whatever result the service produces.
        var result = await expenses.MoveCategoryAsync(categoryId, moveUp, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> GetVatVisibilityAsync(
        DateTime entryDate,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        // The bool is serialised as a bare JSON true or false in a 200 response.
        var visible = await expenses.IsVatDeductibleVisibleAsync(DateOnly.FromDateTime(entryDate), cancellationToken);
        return Results.Ok(visible);
    }

    private static async Task<IResult> GetSuppliersAsync(
        bool? includeInactive,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var suppliers = await expenses.GetSuppliersAsync(includeInactive ?? false, cancellationToken);
        return Results.Ok(suppliers);
    }

    private static async Task<IResult> CreateSupplierAsync(
        SaveSupplierRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.CreateSupplierAsync(request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateSupplierAsync(
        int supplierId,
        SaveSupplierRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.UpdateSupplierAsync(supplierId, request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> SetSupplierActiveAsync(
        int supplierId,
        bool isActive,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.SetSupplierActiveAsync(supplierId, isActive, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> GetSupplierTotalAsync(
        int supplierId,
        DateTime fromDate,
        DateTime toDate,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        // Unlike the journal, the supplier total comes back as an operation result, so an unknown
        // supplier or another failure status reaches ExpenseProblemResults through ToResult.
        var result = await expenses.GetSupplierTotalAsync(
            supplierId,
            DateOnly.FromDateTime(fromDate),
            DateOnly.FromDateTime(toDate),
            cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> GetRecurrencesAsync(
        bool? includeInactive,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var recurrences = await expenses.GetRecurrencesAsync(includeInactive ?? false, cancellationToken);
        return Results.Ok(recurrences);
    }

    private static async Task<IResult> CreateRecurrenceAsync(
        SaveRecurringExpenseRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.CreateRecurrenceAsync(request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> UpdateRecurrenceAsync(
        int recurrenceId,
        SaveRecurringExpenseRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.UpdateRecurrenceAsync(recurrenceId, request, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> SetRecurrenceActiveAsync(
        int recurrenceId,
        bool isActive,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        var result = await expenses.SetRecurrenceActiveAsync(recurrenceId, isActive, action, cancellationToken);
        return ToResult(result);
    }

    private static async Task<IResult> GetPendingRecurrencesAsync(
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        // No parameters beyond cancellation; the pending list is returned as a 200 with no status
        // check.
        var pending = await expenses.GetPendingRecurrencesAsync(cancellationToken);
        return Results.Ok(pending);
    }

    private static async Task<IResult> ConfirmRecurrenceAsync(
        ConfirmRecurrenceRequest request,
        HttpContext context,
        IExpenseService expenses,
        CancellationToken cancellationToken)
    {
        var action = GetActionContext(context);
        if (action is null)
        {
            return ProblemResults.SessionExpired();
        }

        // Confirmation takes a request body instead of an id in the route, so which recurrence is
        // confirmed is carried in ConfirmRecurrenceRequest.
        var result = await expenses.ConfirmRecurrenceAsync(request, action, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Shared mapping for every operation result that has a value: only Applied gives 200 with the
    /// value, and a null value still gives 200 with a null body. Any other status goes to
    /// ExpenseProblemResults.ToProblem.
    /// </summary>
    private static IResult ToResult<TValue>(ExpenseOperationResult<TValue> result)
    {
        return result.Status == ExpenseOperationStatus.Applied
            ? Results.Ok(result.Value)
            : ExpenseProblemResults.ToProblem(result);
    }

    /// <summary>
    /// Reads the session ticket through the GetSession extension and copies its user id, role and
    /// workstation id into a new ExpenseActionContext on each call; a missing session gives null,
    /// which every caller turns into SessionExpired.
    /// </summary>
    private static ExpenseActionContext? GetActionContext(HttpContext context)
    {
        var ticket = context.GetSession();
        return ticket is null
            ? null
            : new ExpenseActionContext(ticket.UserId, ticket.Role, ticket.WorkstationId);
    }
}
