/*
 * Builds REST routes for work orders and laboratories and hands each call to the shared ApiClient,
 * which sends the request and returns the typed response. Work-order calls use
 * /api/work-orders/{id} and laboratory calls use /api/laboratories/{id}, with ids formatted in the
 * invariant culture so the path does not depend on the current culture. Query strings are built by
 * hand: the list call adds only the filters that are set, and boolean flags are written as
 * lowercase true or false. The only state is the injected client, so calls need no particular
 * order.
 */
using System.Globalization;
using System.Text;
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Api;

public sealed class WorkOrdersApiClient : IWorkOrdersApiClient
{
    private const string BaseRoute = "/api/work-orders";
    private const string LaboratoriesRoute = "/api/laboratories";
    private readonly ApiClient _api;

    public WorkOrdersApiClient(ApiClient api)
    {
        _api = api;
    }

    public Task<WorkOrderListDto> GetListAsync(
        string? query = null,
        WorkOrderStatus? status = null,
        bool overdueOnly = false,
        CancellationToken cancellationToken = default)
    {
        var route = new StringBuilder(BaseRoute);
        var separator = '?';

        // Appends name=value after the current separator and then switches it to '&', so the first
        // parameter gets '?' and later ones get '&'. A null value adds nothing and leaves the
        // separator as it is. Values are URI-escaped.
        static void AppendQuery(string name, string? value, ref StringBuilder route, ref char separator)
        {
            if (value is null)
            {
                return;
            }

            route.Append(separator)
                .Append(name)
                .Append('=')
                .Append(Uri.EscapeDataString(value));
            separator = '&';
        }

        // A blank or whitespace query is left out, and any other query is trimmed. Example: query
        // " abc " with overdueOnly true gives /api/work-orders?query=abc&overdueOnly=true, and all
        // defaults give the bare base route.
        AppendQuery("query", string.IsNullOrWhiteSpace(query) ? null : query.Trim(), ref route, ref separator);
        // The status is sent as the enum's numeric value, not its name.
        AppendQuery("status", status is null ? null : ((int)status.Value).ToString(CultureInfo.InvariantCulture), ref route, ref separator);
        // A false flag is left out instead of being sent as false.
        AppendQuery("overdueOnly", overdueOnly ? "true" : null, ref route, ref separator);

        return _api.GetAsync<WorkOrderListDto>(route.ToString(), cancellationToken);
    }

    public Task<WorkOrderDetailDto> GetWorkOrderAsync(
        int workOrderId,
        CancellationToken cancellationToken = default)
        => _api.GetAsync<WorkOrderDetailDto>(Route(workOrderId), cancellationToken);

    public Task<WorkOrderDetailDto> CreateAsync(
        SaveWorkOrderRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SaveWorkOrderRequest, WorkOrderDetailDto>(BaseRoute, request, cancellationToken);

    public Task<WorkOrderDetailDto> UpdateAsync(
        int workOrderId,
        SaveWorkOrderRequest request,
        CancellationToken cancellationToken = default)
        => _api.PutAsync<SaveWorkOrderRequest, WorkOrderDetailDto>(Route(workOrderId), request, cancellationToken);

    public Task<ChangeWorkOrderStatusResultDto> ChangeStatusAsync(
        int workOrderId,
        ChangeWorkOrderStatusRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<ChangeWorkOrderStatusRequest, ChangeWorkOrderStatusResultDto>(
            Route(workOrderId) + "/status",
            request,
            cancellationToken);

    public Task<WorkOrderDetailDto> SettleAsync(
        int workOrderId,
        SettleWorkOrderRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SettleWorkOrderRequest, WorkOrderDetailDto>(
            Route(workOrderId) + "/settlement",
            request,
            cancellationToken);

    public Task DeleteAsync(int workOrderId, CancellationToken cancellationToken = default)
        => _api.DeleteAsync(Route(workOrderId), cancellationToken);

    /// <summary>
    /// The result is awaited as a List and returned as IReadOnlyList. includeInactive is sent for
    /// both true and false.
    /// </summary>
    public async Task<IReadOnlyList<LaboratoryDto>> GetLaboratoriesAsync(
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
        => await _api.GetAsync<List<LaboratoryDto>>(
               LaboratoriesRoute + "?includeInactive=" + Format(includeInactive),
               cancellationToken);

    public Task<LaboratoryDto> CreateLaboratoryAsync(
        SaveLaboratoryRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SaveLaboratoryRequest, LaboratoryDto>(LaboratoriesRoute, request, cancellationToken);

    public Task<LaboratoryDto> UpdateLaboratoryAsync(
        int laboratoryId,
        SaveLaboratoryRequest request,
        CancellationToken cancellationToken = default)
        => _api.PutAsync<SaveLaboratoryRequest, LaboratoryDto>(
            LaboratoryRoute(laboratoryId),
            request,
            cancellationToken);

    /// <summary>
    /// No request object is passed, so the new state is carried only in the query string.
    /// </summary>
    public Task<LaboratoryDto> SetLaboratoryActiveAsync(
        int laboratoryId,
        bool isActive,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<LaboratoryDto>(
            LaboratoryRoute(laboratoryId) + "/active?isActive=" + Format(isActive),
            cancellationToken);

    private static string Route(int workOrderId)
        => BaseRoute + "/" + workOrderId.ToString(CultureInfo.InvariantCulture);

    private static string LaboratoryRoute(int laboratoryId)
        => LaboratoriesRoute + "/" + laboratoryId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses lowercase literals because bool.ToString() yields "True" or "False".
    /// </summary>
    private static string Format(bool value)
        => value ? "true" : "false";
}
