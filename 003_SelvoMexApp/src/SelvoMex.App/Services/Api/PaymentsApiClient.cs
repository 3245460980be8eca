using System.Globalization;
using SelvoMex.Domain.Contracts.Payments;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// REST client for the payments domain: the per-patient receivable ledger, payment recording and
/// reversal, and the long-running payment schedule lifecycle.
/// </summary>
public sealed class PaymentsApiClient(ApiClient api) : IPaymentsApiClient
{
    /// <summary>Root route for the payments resource; every payment sub-route is rooted here.</summary>
    private const string BaseRoute = "/api/payments";

    /// <summary>Invariant culture format used when serializing a calendar date into a query route.</summary>
    private const string RouteDateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Reads the full receivable ledger of one patient, optionally narrowed to an inclusive calendar date range.
    /// </summary>
    public Task<PatientReceivableDto> GetPatientReceivableAsync(int patientId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default)
    {
        var route = $"{BaseRoute}/patient/{patientId.ToString(CultureInfo.InvariantCulture)}";
        // Holds at most the two optional filters, so the capacity matches exactly.
        var filters = new List<string>(2);

        if (fromDate is { } from)
        {
            // Uses a fixed pattern with the invariant culture so the query value never follows the
            // user's date order, separators or calendar.
            filters.Add("from=" + from.ToString(RouteDateFormat, CultureInfo.InvariantCulture));
        }

        if (toDate is { } to)
        {
            filters.Add("to=" + to.ToString(RouteDateFormat, CultureInfo.InvariantCulture));
        }

        // With no filters the bare route is sent, with no trailing '?'.
        if (filters.Count > 0)
        {
            route = route + "?" + string.Join("&", filters);
        }

        return api.GetAsync<PatientReceivableDto>(route, cancellationToken);
    }

    /// <summary>
    /// Records a payment against a patient, running the overpayment guard and smart allocation.
    /// </summary>
    public Task<RecordPaymentResultDto> RecordPaymentAsync(RecordPaymentRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<RecordPaymentRequest, RecordPaymentResultDto>(BaseRoute, request, cancellationToken);

    /// <summary>
    /// Reverses one previously recorded payment, freeing its allocations from their care items.
    /// </summary>
    public Task<RecordPaymentResultDto> ReversePaymentAsync(int paymentId, CancellationToken cancellationToken = default) =>
        api.PostAsync<RecordPaymentResultDto>($"{BaseRoute}/{paymentId.ToString(CultureInfo.InvariantCulture)}/reverse", cancellationToken);

    /// <summary>
    /// Reads the delinquency ranking: patients with allocation-derived overdue debt, optionally
    /// narrowed to one aging bucket and/or a case-insensitive name or mutual card fragment.
    /// </summary>
    public Task<DebtorListDto> GetDebtorsAsync(DebtAgeBucket? bucket = null, string? search = null, CancellationToken cancellationToken = default)
    {
        var route = $"{BaseRoute}/debtors";
        var filters = new List<string>(2);

        if (bucket is { } age)
        {
            // Sends the enum member name rather than its number. An undefined value would format
            // as digits instead.
            filters.Add("bucket=" + age);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Trimmed before escaping so surrounding spaces don't become part of the search.
            // Whitespace-only input is skipped entirely above.
            filters.Add("search=" + Uri.EscapeDataString(search.Trim()));
        }

        if (filters.Count > 0)
        {
            route = route + "?" + string.Join("&", filters);
        }

        return api.GetAsync<DebtorListDto>(route, cancellationToken);
    }

    /// <summary>
    /// Opens or replaces the one-semester installment schedule of a patient's chronic case.
    /// </summary>
    public Task<PaymentScheduleDto> CreateScheduleAsync(CreateScheduleRequest request, CancellationToken cancellationToken = default) =>
        api.PostAsync<CreateScheduleRequest, PaymentScheduleDto>($"{BaseRoute}/schedules", request, cancellationToken);

    /// <summary>
    /// Closes a patient's open payment schedule once the case is fully paid.
    /// </summary>
    public Task CloseScheduleAsync(int patientId, CancellationToken cancellationToken = default) =>
        api.PostAsync($"{BaseRoute}/patient/{patientId.ToString(CultureInfo.InvariantCulture)}/schedule/close", cancellationToken);
}
