/*
 * Turns revenue day, month, open-day, cash-closure, manual-entry and payment-repair operations
 * into routes under /api/revenues and sends them through the shared ApiClient. Dates are formatted
 * as yyyy-MM-dd and numbers through string.Create with the invariant culture, so routes do not
 * depend on the current culture. Reads are GETs; closures, entries, reversals and repairs are
 * POSTs.
 */
using System.Globalization;
using SelvoMex.Domain.Contracts.Revenues;

namespace SelvoMex.App.Services.Api;

public sealed class RevenuesApiClient : IRevenuesApiClient
{
    private const string BaseRoute = "/api/revenues";
    private const string RouteDateFormat = "yyyy-MM-dd";

    private readonly ApiClient _api;

    public RevenuesApiClient(ApiClient api)
    {
        _api = api;
    }

    public Task<RevenueDayDto> GetDayAsync(DateOnly day, CancellationToken cancellationToken = default)
        => _api.GetAsync<RevenueDayDto>(BaseRoute + "/day/" + day.ToString(RouteDateFormat, CultureInfo.InvariantCulture), cancellationToken);

    /// <summary>
    /// Year and month are written as plain integers, so month 3 becomes /month/{year}/3 with no
    /// zero padding, unlike the padded yyyy-MM-dd day routes.
    /// </summary>
    public Task<RevenueMonthDto> GetMonthAsync(int year, int month, CancellationToken cancellationToken = default)
        => _api.GetAsync<RevenueMonthDto>(string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/month/{year}/{month}"), cancellationToken);

    /// <summary>
    /// Awaited because Task&lt;List&lt;T&gt;&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;T&gt;&gt;.
    /// </summary>
    public async Task<IReadOnlyList<OpenDayDto>> GetOpenDaysAsync(CancellationToken cancellationToken = default)
        => await _api.GetAsync<List<OpenDayDto>>(BaseRoute + "/open-days", cancellationToken);

    /// <summary>
    /// Preview is a GET keyed by date; the closure itself is created by CloseCashAsync posting to
    /// /closures.
    /// </summary>
    public Task<ClosurePreviewDto> PreviewClosureAsync(DateOnly closureDate, CancellationToken cancellationToken = default)
        => _api.GetAsync<ClosurePreviewDto>(BaseRoute + "/closures/preview/" + closureDate.ToString(RouteDateFormat, CultureInfo.InvariantCulture), cancellationToken);

    public Task<CloseCashResultDto> CloseCashAsync(CloseCashRequest request, CancellationToken cancellationToken = default)
        => _api.PostAsync<CloseCashRequest, CloseCashResultDto>(BaseRoute + "/closures", request, cancellationToken);

    /// <summary>
    /// Reversal is addressed by closure id and sends no body and reads no response data.
    /// </summary>
    public Task ReverseClosureAsync(int closureId, CancellationToken cancellationToken = default)
        => _api.PostAsync(string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/closures/{closureId}/reverse"), cancellationToken);

    public Task<RevenueEntryDto> AddManualEntryAsync(AddManualEntryRequest request, CancellationToken cancellationToken = default)
        => _api.PostAsync<AddManualEntryRequest, RevenueEntryDto>(BaseRoute + "/entries", request, cancellationToken);

    /// <summary>
    /// Body-less POST that still deserializes a revenue entry from the response.
    /// </summary>
    public Task<RevenueEntryDto> ReverseManualEntryAsync(int entryId, CancellationToken cancellationToken = default)
        => _api.PostAsync<RevenueEntryDto>(string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/entries/{entryId}/reverse"), cancellationToken);

    /// <summary>
    /// Addressed by payment id rather than entry id, yet it returns a revenue entry.
    /// </summary>
    public Task<RevenueEntryDto> RepairOrphanPaymentAsync(int paymentId, CancellationToken cancellationToken = default)
        => _api.PostAsync<RevenueEntryDto>(string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/payments/{paymentId}/repair"), cancellationToken);
}
