/*
 * Builds the reports route from the report's display code and adds a query parameter only for each
 * filter that is set. Numbers and dates are written with the invariant culture, and enums are
 * written as their member names. GetReportAsync hands the finished route to ApiClient for a typed
 * GET. RecordExportAsync posts to the same route with "/export" appended. The shared Append helper
 * threads a separator through the calls, so the first parameter written gets '?' and every later
 * one gets '&'.
 */
using System.Globalization;
using System.Text;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Reports;

namespace SelvoMex.App.Services.Api;

public sealed class ReportsApiClient : IReportsApiClient
{
    /// <summary>
    /// Both methods build their routes from this base plus the display code returned by
    /// ReportCatalog.ToDisplayCode.
    /// </summary>
    private const string BaseRoute = "/api/reports";
    /// <summary>
    /// Dates are sent as ISO calendar dates, and the invariant culture keeps the digits and
    /// separators the same whatever the user's locale.
    /// </summary>
    private const string RouteDateFormat = "yyyy-MM-dd";

    private readonly ApiClient _api;

    public ReportsApiClient(ApiClient api)
    {
        _api = api;
    }

    public Task<ReportPayloadDto> GetReportAsync(ReportCode code, ReportQueryDto query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        var route = new StringBuilder(BaseRoute).Append('/').Append(ReportCatalog.ToDisplayCode(code));
        // The separator starts as '?' and becomes '&' after the first parameter is written. With
        // only To and Tab set, the route reads "/api/reports/{code}?to=…&tab=…".
        var separator = '?';

        // Each filter is appended only when it has a value. With none set, the route ends at the
        // report code and has no '?'.
        if (query.From is { } from)
            Append(route, ref separator, "from", from.ToString(RouteDateFormat, CultureInfo.InvariantCulture));

        if (query.To is { } to)
            Append(route, ref separator, "to", to.ToString(RouteDateFormat, CultureInfo.InvariantCulture));

        if (query.Granularity is { } granularity)
            Append(route, ref separator, "granularity", granularity.ToString());

        if (query.CategoryId is { } categoryId)
            Append(route, ref separator, "categoryId", categoryId.ToString(CultureInfo.InvariantCulture));

        if (query.SupplierId is { } supplierId)
            Append(route, ref separator, "supplierId", supplierId.ToString(CultureInfo.InvariantCulture));

        if (query.Tab is { } tab)
            Append(route, ref separator, "tab", tab.ToString());

        if (query.PaymentMethod is { } payment)
            Append(route, ref separator, "paymentMethod", payment.ToString());

        if (query.PractitionerId is { } practitionerId)
            Append(route, ref separator, "practitionerId", practitionerId.ToString(CultureInfo.InvariantCulture));

        if (query.ActCategory is { } act)
            Append(route, ref separator, "actCategory", act.ToString());

        if (query.AgeBucket is { } bucket)
            Append(route, ref separator, "ageBucket", bucket.ToString());

        if (query.MinBalanceCts is { } min)
            Append(route, ref separator, "minBalanceCts", min.ToString(CultureInfo.InvariantCulture));

        if (query.LaboratoryId is { } lab)
            Append(route, ref separator, "laboratoryId", lab.ToString(CultureInfo.InvariantCulture));

        if (query.WorkOrderStatus is { } worder)
            Append(route, ref separator, "workOrderStatus", worder.ToString());

        if (query.StockItemId is { } stock)
            Append(route, ref separator, "stockItemId", stock.ToString(CultureInfo.InvariantCulture));

        return _api.GetAsync<ReportPayloadDto>(route.ToString(), cancellationToken);
    }

    public Task RecordExportAsync(ReportCode code, CancellationToken cancellationToken = default)
    {
        // The export route is the report route followed by "/export", and the request carries no
        // query parameters.
        return _api.PostAsync(BaseRoute + "/" + ReportCatalog.ToDisplayCode(code) + "/export", cancellationToken);
    }

    private static void Append(StringBuilder route, ref char separator, string name, string value)
    {
        route.Append(separator).Append(name).Append('=').Append(value);
        // The separator is passed by ref so this write is seen by the next call in GetReportAsync.
        separator = '&';
    }
}
