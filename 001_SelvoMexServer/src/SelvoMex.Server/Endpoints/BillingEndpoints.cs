/*
 * Maps the billing routes of module M06: listing a patient's billable acts, generating a quote
 * from a treatment plan and creating an invoice. The write routes first build a
 * BillingActionContext from the session, answer session-expired when there is none, and then pass
 * the context to IBillingService. Every service result goes through ToResult, which turns Success
 * into 200 with the value and any other status into a problem response.
 */
using SelvoMex.Domain.Contracts.Billing;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Billing;

namespace SelvoMex.Server.Endpoints;

public static class BillingEndpoints
{
    private const string BaseRoute = "/api/billing";
    private const string BillingModule = "M06";

    public static void MapBillingEndpoints(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The :int constraints keep a non-integer id from matching these routes at all, so the
        // handlers only ever receive a parsed int.
        app.MapGet(BaseRoute + "/patient/{patientId:int}/billable-acts", GetBillableActsAsync)
            .RequirePermission(BillingModule, AccessLevel.Read);
        app.MapPost(BaseRoute + "/quotes/{treatmentPlanId:int}", GenerateQuoteAsync)
            .RequirePermission(BillingModule, AccessLevel.Write);
        app.MapPost(BaseRoute + "/invoices", CreateInvoiceAsync)
            .RequirePermission(BillingModule, AccessLevel.Write);
    }

    /// <summary>
    /// Reading billable acts needs no actor context, so this handler skips the session check that
    /// the write handlers perform.
    /// </summary>
    private static async Task<IResult> GetBillableActsAsync(int patientId, IBillingService billing, CancellationToken cancellationToken)
        => ToResult(await billing.GetBillableActsAsync(patientId, cancellationToken));

    private static async Task<IResult> GenerateQuoteAsync(int treatmentPlanId, HttpContext http, IBillingService billing, CancellationToken cancellationToken)
    {
        BillingActionContext? context = GetActionContext(http);
        return context is null
            ? ProblemResults.SessionExpired()
            : ToResult(await billing.GenerateQuoteAsync(treatmentPlanId, context, cancellationToken));
    }

    private static async Task<IResult> CreateInvoiceAsync(CreateInvoiceRequest request, HttpContext http, IBillingService billing, CancellationToken cancellationToken)
    {
        BillingActionContext? context = GetActionContext(http);
        return context is null
            ? ProblemResults.SessionExpired()
            : ToResult(await billing.CreateInvoiceAsync(request, context, cancellationToken));
    }

    private static IResult ToResult<TValue>(BillingOperationResult<TValue> result)
        => result.Status == BillingOperationStatus.Success
            ? Results.Ok(result.Value)
            : BillingProblemResults.ToProblem(result);

    /// <summary>
    /// Returns null when no session is attached, which the callers translate into a session-expired
    /// response.
    /// </summary>
    private static BillingActionContext? GetActionContext(HttpContext context)
        => context.GetSession() is { } session ? new BillingActionContext(session.UserId, session.Role, session.WorkstationId) : null;
}
