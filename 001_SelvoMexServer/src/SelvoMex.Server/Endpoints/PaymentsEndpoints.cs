/*
 * Exposes the payments HTTP API as minimal-API routes under /api/payments, each guarded by a
 * permission check on module "M06", with AccessLevel.Write demanded on every POST route. Handlers
 * stay thin: those that change data first turn the caller's session into a PaymentActionContext
 * and answer with a session-expired problem when there is none, then delegate to IPaymentService.
 * Service outcomes are mapped the same way throughout, with Success becoming 200 carrying the
 * value and any other status becoming a problem response from PaymentProblemResults.
 */
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Services.Payments;

namespace SelvoMex.Server.Endpoints;

public static class PaymentsEndpoints
{
    private const string BaseRoute = "/api/payments";
    private const string PaymentsModule = "M06";

    /// <summary>
    /// Doubled braces are needed because the templates are interpolated strings, so
    /// {{patientId:int}} yields the route parameter {patientId:int}, and a non-integer segment does
    /// not match the route.
    /// </summary>
    public static void MapPaymentEndpoints(this IEndpointRouteBuilder app)
    {
        // The GET routes call RequirePermission with only the module, leaving the access level to
        // that overload's default.
        app.MapGet($"{BaseRoute}/patient/{{patientId:int}}", GetPatientReceivableAsync)
            .RequirePermission(PaymentsModule);

        app.MapPost(BaseRoute, RecordPaymentAsync)
            .RequirePermission(PaymentsModule, Domain.Enums.AccessLevel.Write);

        app.MapPost($"{BaseRoute}/{{paymentId:int}}/reverse", ReversePaymentAsync)
            .RequirePermission(PaymentsModule, Domain.Enums.AccessLevel.Write);

        app.MapPost($"{BaseRoute}/patient/{{patientId:int}}/write-off", WriteOffAsync)
            .RequirePermission(PaymentsModule, Domain.Enums.AccessLevel.Write);

        app.MapGet($"{BaseRoute}/debtors", GetDebtorsAsync)
            .RequirePermission(PaymentsModule);

        app.MapPost($"{BaseRoute}/schedules", CreateScheduleAsync)
            .RequirePermission(PaymentsModule, Domain.Enums.AccessLevel.Write);

        app.MapPost($"{BaseRoute}/patient/{{patientId:int}}/schedule/close", CloseScheduleAsync)
            .RequirePermission(PaymentsModule, Domain.Enums.AccessLevel.Write);
    }

    /// <summary>
    /// from and to bind as optional nullable DateOnly values and are passed on unchanged, so a
    /// missing bound is handled by the service.
    /// </summary>
    private static async Task<IResult> GetPatientReceivableAsync(
        int patientId,
        DateOnly? from,
        DateOnly? to,
        IPaymentService payments,
        CancellationToken cancellationToken) =>
        ToResult(await payments.GetPatientReceivableAsync(patientId, from, to, cancellationToken));

    private static async Task<IResult> RecordPaymentAsync(
        RecordPaymentRequest request,
        HttpContext context,
        IPaymentService payments,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await payments.RecordPaymentAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> ReversePaymentAsync(
        int paymentId,
        HttpContext context,
        IPaymentService payments,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await payments.ReversePaymentAsync(paymentId, actionContext, cancellationToken));
    }

    private static async Task<IResult> WriteOffAsync(
        int patientId,
        HttpContext context,
        IPaymentService payments,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await payments.WriteOffAsync(patientId, actionContext, cancellationToken));
    }

    /// <summary>
    /// The debtor list skips ToResult and is always wrapped in 200 OK, with no status check on what
    /// the service returns.
    /// </summary>
    private static async Task<IResult> GetDebtorsAsync(
        DebtAgeBucket? bucket,
        string? search,
        IPaymentService payments,
        CancellationToken cancellationToken) =>
        Results.Ok(await payments.GetDebtorsAsync(bucket, search, cancellationToken));

    private static async Task<IResult> CreateScheduleAsync(
        CreateScheduleRequest request,
        HttpContext context,
        IPaymentService payments,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        return ToResult(await payments.CreateScheduleAsync(request, actionContext, cancellationToken));
    }

    private static async Task<IResult> CloseScheduleAsync(
        int patientId,
        HttpContext context,
        IPaymentService payments,
        CancellationToken cancellationToken)
    {
        var actionContext = GetActionContext(context);
        if (actionContext is null)
        {
            return ProblemResults.SessionExpired();
        }

        // A successful close returns 204 No Content with no body, while any other status still
        // goes through the shared problem mapping.
        var result = await payments.CloseScheduleAsync(patientId, actionContext, cancellationToken);
        return result.Status == PaymentOperationStatus.Success
            ? Results.NoContent()
            : PaymentProblemResults.ToProblem(result);
    }

    /// <summary>
    /// When the status is not Success, result.Value is not used and the whole result is handed to
    /// PaymentProblemResults.ToProblem.
    /// </summary>
    private static IResult ToResult<TValue>(PaymentOperationResult<TValue> result) =>
        result.Status == PaymentOperationStatus.Success
            ? Results.Ok(result.Value)
            : PaymentProblemResults.ToProblem(result);

    /// <summary>
    /// Builds the payment action context from the authenticated session.
    /// </summary>
    /// <returns>The action context, or null when there is no valid session.</returns>
    private static PaymentActionContext? GetActionContext(HttpContext context)
    {
        // A null session yields a null context, which each calling handler turns into a
        // session-expired result before the service is reached. Otherwise the context carries the
        // session's user id, role and workstation id into the service call.
        var session = context.GetSession();
        return session is null
            ? null
            : new PaymentActionContext(session.UserId, session.Role, session.WorkstationId);
    }
}
