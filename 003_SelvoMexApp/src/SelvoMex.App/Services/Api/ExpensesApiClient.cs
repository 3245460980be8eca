/*
 * Wraps the expense endpoints under /api/expenses as typed calls, each handing a route and, where
 * needed, a request body or file bytes to the shared ApiClient and returning its result. Query
 * values are built by hand: dates use one fixed yyyy-MM-dd invariant format, booleans are
 * lowercase true/false, and ids use the invariant culture, so the route text does not depend on
 * the user's regional settings. Small static helpers build the per-item routes for expenses,
 * attachments, categories, suppliers and recurrences. The class keeps no state beyond the
 * ApiClient it receives in its constructor.
 */
using System.Globalization;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client of the expense journal, its attachments, categories, suppliers, recurring expenses and
/// fixed-asset records. Every call rides the shared ApiClient.
/// </summary>
public sealed class ExpensesApiClient : IExpensesApiClient
{
    /// <summary>
    /// Root of every route in this class; the item helpers below append a segment and an
    /// invariant-formatted id to it.
    /// </summary>
    private const string BaseRoute = "/api/expenses";
    private const string RouteDateFormat = "yyyy-MM-dd";
    private const string FileFieldName = "file";
    /// <summary>
    /// Uploaded attachments are always labelled with this generic binary type, whatever file name
    /// the caller passes in.
    /// </summary>
    private const string UploadContentType = "application/octet-stream";

    private readonly ApiClient _api;

    public ExpensesApiClient(ApiClient api)
    {
        _api = api;
    }

    public Task<ExpenseJournalDto> GetJournalAsync(DateOnly fromDate, DateOnly toDate,
        int? categoryId = null, CancellationToken cancellationToken = default)
    {
        // Both date bounds are always sent, but the category filter is appended only when given:
        // with categoryId 7 the route ends "&toDate=…&categoryId=7", and with null it ends at the
        // toDate value.
        var route = BaseRoute + "?fromDate=" + Format(fromDate) + "&toDate=" + Format(toDate);
        if (categoryId is int id)
            route += "&categoryId=" + id.ToString(CultureInfo.InvariantCulture);
        return _api.GetAsync<ExpenseJournalDto>(route, cancellationToken);
    }

    public Task<ExpenseDetailDto> GetExpenseAsync(int expenseId,
        CancellationToken cancellationToken = default)
        => _api.GetAsync<ExpenseDetailDto>(Route(expenseId), cancellationToken);

    public Task<SaveExpenseResultDto> CreateAsync(SaveExpenseRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SaveExpenseRequest, SaveExpenseResultDto>(BaseRoute, request, cancellationToken);

    public Task<SaveExpenseResultDto> UpdateAsync(int expenseId, SaveExpenseRequest request,
        CancellationToken cancellationToken = default)
        => _api.PutAsync<SaveExpenseRequest, SaveExpenseResultDto>(Route(expenseId), request, cancellationToken);

    public Task DeleteAsync(int expenseId, CancellationToken cancellationToken = default)
        => _api.DeleteAsync(Route(expenseId), cancellationToken);

    /// <summary>
    /// Reversal sends no body; the id in the path selects the expense, and the response is read as
    /// an expense detail.
    /// </summary>
    public Task<ExpenseDetailDto> ReverseAsync(int expenseId, CancellationToken cancellationToken = default)
        => _api.PostAsync<ExpenseDetailDto>(Route(expenseId) + "/reverse", cancellationToken);

    public Task<ExpenseDetailDto> CreateFixedAssetAsync(CreateFixedAssetRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<CreateFixedAssetRequest, ExpenseDetailDto>(BaseRoute + "/fixed-assets",
            request, cancellationToken);

    /// <summary>
    /// The bytes go under the field name "file" with the caller's file name but the fixed
    /// octet-stream type.
    /// </summary>
    public Task<ExpenseAttachmentDto> UploadAttachmentAsync(int expenseId, byte[] content,
        string fileName, CancellationToken cancellationToken = default)
        => _api.PostFileAsync<ExpenseAttachmentDto>(Route(expenseId) + "/attachments",
            content, FileFieldName, fileName, UploadContentType, cancellationToken);

    /// <summary>
    /// The result stays nullable, so callers must handle a null byte array as well as actual
    /// content.
    /// </summary>
    public Task<byte[]?> GetAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default)
        => _api.GetBytesOrNullAsync(AttachmentRoute(attachmentId), cancellationToken);

    public Task DeleteAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default)
        => _api.DeleteAsync(AttachmentRoute(attachmentId), cancellationToken);

    /// <summary>
    /// The response is read as List&lt;T&gt; and awaited because Task&lt;List&lt;T&gt;&gt; does not
    /// convert to Task&lt;IReadOnlyList&lt;T&gt;&gt;; after the await the list converts implicitly.
    /// The other list-returning methods here use the same pattern.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(
        bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        var result = await _api.GetAsync<List<ExpenseCategoryDto>>(
            BaseRoute + "/categories?includeInactive=" + Format(includeInactive), cancellationToken);
        return result;
    }

    public Task<ExpenseCategoryDto> CreateCategoryAsync(SaveExpenseCategoryRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SaveExpenseCategoryRequest, ExpenseCategoryDto>(BaseRoute + "/categories",
            request, cancellationToken);

    public Task<ExpenseCategoryDto> UpdateCategoryAsync(int categoryId,
        SaveExpenseCategoryRequest request, CancellationToken cancellationToken = default)
        => _api.PutAsync<SaveExpenseCategoryRequest, ExpenseCategoryDto>(CategoryRoute(categoryId),
            request, cancellationToken);

    /// <summary>
    /// The new state travels in the query string and the post has no body; Format keeps the value
    /// lowercase, so isActive false gives "/active?isActive=false".
    /// </summary>
    public Task<ExpenseCategoryDto> SetCategoryActiveAsync(int categoryId, bool isActive,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<ExpenseCategoryDto>(CategoryRoute(categoryId) + "/active?isActive="
            + Format(isActive), cancellationToken);

    /// <summary>
    /// Unlike the single-item setters, a move returns a list of categories; moveUp true requests
    /// the upward direction and false the downward one.
    /// </summary>
    public async Task<IReadOnlyList<ExpenseCategoryDto>> MoveCategoryAsync(int categoryId,
        bool moveUp, CancellationToken cancellationToken = default)
    {
        var result = await _api.PostAsync<List<ExpenseCategoryDto>>(
            CategoryRoute(categoryId) + "/move?moveUp=" + Format(moveUp), cancellationToken);
        return result;
    }

    /// <summary>
    /// The server decides, per entry date, whether the VAT-deductible field applies; the client
    /// only formats the date.
    /// </summary>
    public Task<bool> IsVatDeductibleVisibleAsync(DateOnly entryDate,
        CancellationToken cancellationToken = default)
        => _api.GetAsync<bool>(BaseRoute + "/vat-visibility?entryDate=" + Format(entryDate),
            cancellationToken);

    public async Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        var result = await _api.GetAsync<List<SupplierDto>>(
            BaseRoute + "/suppliers?includeInactive=" + Format(includeInactive), cancellationToken);
        return result;
    }

    public Task<SupplierDto> CreateSupplierAsync(SaveSupplierRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SaveSupplierRequest, SupplierDto>(BaseRoute + "/suppliers", request,
            cancellationToken);

    public Task<SupplierDto> UpdateSupplierAsync(int supplierId, SaveSupplierRequest request,
        CancellationToken cancellationToken = default)
        => _api.PutAsync<SaveSupplierRequest, SupplierDto>(SupplierRoute(supplierId), request,
            cancellationToken);

    public Task<SupplierDto> SetSupplierActiveAsync(int supplierId, bool isActive,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SupplierDto>(SupplierRoute(supplierId) + "/active?isActive=" + Format(isActive),
            cancellationToken);

    /// <summary>
    /// Both dates use the same yyyy-MM-dd format as the journal, and the long total is returned
    /// exactly as the server sends it.
    /// </summary>
    public Task<long> GetSupplierTotalAsync(int supplierId, DateOnly fromDate, DateOnly toDate,
        CancellationToken cancellationToken = default)
        => _api.GetAsync<long>(SupplierRoute(supplierId) + "/total?fromDate=" + Format(fromDate)
            + "&toDate=" + Format(toDate), cancellationToken);

    public async Task<IReadOnlyList<RecurringExpenseDto>> GetRecurrencesAsync(
        bool includeInactive = false, CancellationToken cancellationToken = default)
    {
        var result = await _api.GetAsync<List<RecurringExpenseDto>>(
            BaseRoute + "/recurrences?includeInactive=" + Format(includeInactive), cancellationToken);
        return result;
    }

    public Task<RecurringExpenseDto> CreateRecurrenceAsync(SaveRecurringExpenseRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<SaveRecurringExpenseRequest, RecurringExpenseDto>(
            BaseRoute + "/recurrences", request, cancellationToken);

    public Task<RecurringExpenseDto> UpdateRecurrenceAsync(int recurrenceId,
        SaveRecurringExpenseRequest request, CancellationToken cancellationToken = default)
        => _api.PutAsync<SaveRecurringExpenseRequest, RecurringExpenseDto>(
            RecurrenceRoute(recurrenceId), request, cancellationToken);

    public Task<RecurringExpenseDto> SetRecurrenceActiveAsync(int recurrenceId, bool isActive,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<RecurringExpenseDto>(RecurrenceRoute(recurrenceId) + "/active?isActive="
            + Format(isActive), cancellationToken);

    public async Task<IReadOnlyList<PendingRecurrenceDto>> GetPendingRecurrencesAsync(
        CancellationToken cancellationToken = default)
    {
        var result = await _api.GetAsync<List<PendingRecurrenceDto>>(
            BaseRoute + "/recurrences/pending", cancellationToken);
        return result;
    }

    public Task<SaveExpenseResultDto> ConfirmRecurrenceAsync(ConfirmRecurrenceRequest request,
        CancellationToken cancellationToken = default)
        => _api.PostAsync<ConfirmRecurrenceRequest, SaveExpenseResultDto>(
            BaseRoute + "/recurrences/confirm", request, cancellationToken);

    /// <summary>
    /// Route(42) gives "/api/expenses/42"; the invariant culture keeps the id's text free of
    /// culture-specific formatting.
    /// </summary>
    private static string Route(int expenseId) => BaseRoute + "/" + expenseId.ToString(CultureInfo.InvariantCulture);

    private static string AttachmentRoute(int attachmentId)
        => BaseRoute + "/attachments/" + attachmentId.ToString(CultureInfo.InvariantCulture);

    private static string CategoryRoute(int categoryId)
        => BaseRoute + "/categories/" + categoryId.ToString(CultureInfo.InvariantCulture);

    private static string SupplierRoute(int supplierId)
        => BaseRoute + "/suppliers/" + supplierId.ToString(CultureInfo.InvariantCulture);

    private static string RecurrenceRoute(int recurrenceId)
        => BaseRoute + "/recurrences/" + recurrenceId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The invariant culture keeps the Gregorian calendar and ASCII digits, so the route text is
    /// the same on every machine whatever its regional settings.
    /// </summary>
    private static string Format(DateOnly date) => date.ToString(RouteDateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Written out by hand because bool.ToString yields "True" and "False"; this keeps every
    /// boolean query value lowercase.
    /// </summary>
    private static string Format(bool value) => value ? "true" : "false";
}
