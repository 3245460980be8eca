using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.Services.Expenses;

/// <summary>
/// Module M08 declared-expense operations: the expense journal over a date range, the
/// create/modify/delete/reverse mutations and fixed-asset registration, the expense
/// category administration, and the optional expense PDF attachment. Callers are the
/// administrative desk (admin without practitioner) or the tenant owner; the tenant comes
/// from the tenant context (engineering rule 9.6) — EXPENSE.TENANT_ID is never applied by
/// the HTTP layer. Mutations order their audit rows EXPENSE → AUDIT_TRAIL →
/// FISCAL_ACCOUNTING_ENTRY inside the DbContext graph (DATA_MODEL_RULES.md §8).
/// </summary>
public partial interface IExpenseService
{
    /// <summary>Expense journal over [fromDate, toDate], à-payer rows included, optional category filter.</summary>
    Task<ExpenseJournalDto> GetJournalAsync(DateOnly fromDate, DateOnly toDate, int? categoryId = null, CancellationToken cancellationToken = default);

    /// <summary>Expense detail including its fiscal entry link and attachment; NotFound.</summary>
    Task<ExpenseOperationResult<ExpenseDetailDto>> GetExpenseAsync(int expenseId, CancellationToken cancellationToken = default);

    /// <summary>Creates a regular, to-pay or asset-purchase expense with its fiscal entry and audit trace.</summary>
    Task<ExpenseOperationResult<SaveExpenseResultDto>> CreateAsync(SaveExpenseRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Modifies the admin-editable parts of a declared expense (Forbidden for a synchronized ACTE_LABO lot).</summary>
    Task<ExpenseOperationResult<SaveExpenseResultDto>> UpdateAsync(int expenseId, SaveExpenseRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Physically deletes an unsettled, unpaid declared expense; payment/settlement → ReversalRequired.</summary>
    Task<ExpenseOperationResult> DeleteAsync(int expenseId, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Regularises by reversal and reissues the corrected expense; already-corrected → Conflict.</summary>
    Task<ExpenseOperationResult<ExpenseDetailDto>> ReverseAsync(int expenseId, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Registers a paid fixed-asset (category ASSET-PURCHASE) expense for amortisation.</summary>
    Task<ExpenseOperationResult<ExpenseDetailDto>> CreateFixedAssetAsync(CreateFixedAssetRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a §17.6 ACTE_LABO lot through the module contract: the tenant's system
    /// LAB-FEES category (SECURITY.md §2.11; the practitioner/admin tenant context — never a
    /// SYSTEM seed row, DATA_MODEL_RULES.md §3.2), the lot total as a TTC amount, one
    /// Payment decimal; idempotent generation of the fiscal allocation.
    /// </summary>
    Task<ExpenseOperationResult<int>> CreateLabExpenseAsync(
        long amountTtcCts,
        int? supplierId,
        string? pieceRef,
        ExpenseActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>Every tenant category (system ones included), optionally including inactive ones.</summary>
    Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Creates a tenant category; the code seeds once from the name; Conflict on a used code.</summary>
    Task<ExpenseOperationResult<ExpenseCategoryDto>> CreateCategoryAsync(SaveExpenseCategoryRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Renames/recodes/reparents a user category; system categories are immutable (NOT_FOUND).</summary>
    Task<ExpenseOperationResult<ExpenseCategoryDto>> UpdateCategoryAsync(int categoryId, SaveExpenseCategoryRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Deactivates/reactivates a category (ADR-006); system categories are immutable (NOT_FOUND).</summary>
    Task<ExpenseOperationResult<ExpenseCategoryDto>> SetCategoryActiveAsync(int categoryId, bool isActive, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Swaps the display order with the adjacent sibling and returns the refreshed ordered list.</summary>
    Task<ExpenseOperationResult<IReadOnlyList<ExpenseCategoryDto>>> MoveCategoryAsync(int categoryId, bool moveUp, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>True when the professional exercises the §6.38 VAT-deductibility option for the expense date's year.</summary>
    Task<bool> IsVatDeductibleVisibleAsync(DateOnly entryDate, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M08 supplier operations (FR: 11.1–11.3, ADR-061): the tenant supplier list
/// linked by an expense for the purchase breakdown (FR: 11.2), and its administration —
/// create/rename/activate-deactivate. The supplier is a free association, the link is
/// non-blocking (FR: 11.1 #8); the tenant comes from the tenant context — the HTTP layer
/// never supplies EXPENSE_SUPPLIER.TENANT_ID.
/// </summary>
public partial interface IExpenseService
{
    /// <summary>Every tenant supplier, optionally including inactive ones.</summary>
    Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a tenant supplier; a duplicate non-blank name (ERR-M08-09) is a neutral
    /// validation failure (ADR-061 §11a-7).
    /// </summary>
    Task<ExpenseOperationResult<SupplierDto>> CreateSupplierAsync(SaveSupplierRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Renames/updates a tenant supplier under the same duplicate rules (NOT_FOUND out of scope).</summary>
    Task<ExpenseOperationResult<SupplierDto>> UpdateSupplierAsync(int supplierId, SaveSupplierRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Deactivates/reactivates a supplier (ADR-006, never physically deleted).</summary>
    Task<ExpenseOperationResult<SupplierDto>> SetSupplierActiveAsync(int supplierId, bool isActive, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// The VAT-inclusive total paid to a supplier over [fromDate, toDate]: the sum of the
    /// supplier's active expenses' TOTAL_TTC. NotFound out of the tenant scope (FR: 11.2
    /// #10, ADR-061 §11a-8); ADR-080's non-financial scope excludes settlement_allocation
    /// reversals, reversal-reference rows and labo expenses.
    /// </summary>
    Task<ExpenseOperationResult<long>> GetSupplierTotalAsync(int supplierId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M08 recurring-expense operations (FR: 11.5, ADR-076): the control list of the
/// professional's modèles de charges récurrentes and their administration
/// (create/update/activate-deactivate), and the reminder+confirm flow (generate a month's
/// on-paper declaration card, confirm the received bill). Never an automatic declaration:
/// generation runs on request only; a confirmed month is immutable. The tenant comes from
/// the tenant context — the HTTP layer never supplies EXPENSE_RECURRENCE.TENANT_ID.
/// </summary>
public partial interface IExpenseService
{
    /// <summary>The tenant's recurring-expense models, optionally including inactive ones.</summary>
    Task<IReadOnlyList<RecurringExpenseDto>> GetRecurrencesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Creates a recurring model (due day 1–28, category/supplier in scope); neutral ERR-M08 validation.</summary>
    Task<ExpenseOperationResult<RecurringExpenseDto>> CreateRecurrenceAsync(SaveRecurringExpenseRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Updates a recurring model under the same validation (NOT_FOUND out of the tenant scope).</summary>
    Task<ExpenseOperationResult<RecurringExpenseDto>> UpdateRecurrenceAsync(int recurrenceId, SaveRecurringExpenseRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Activates/deactivates a model (ADR-006, never physically deleted).</summary>
    Task<ExpenseOperationResult<RecurringExpenseDto>> SetRecurrenceActiveAsync(int recurrenceId, bool isActive, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>The reminders: active models with no expense generated for the current month (FR: 11.5 #5).</summary>
    Task<IReadOnlyList<PendingRecurrenceDto>> GetPendingRecurrencesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates and confirms the current month's occurrence (confirm = save action,
    /// FR: 11.5 #6, ADR-076 §11e-6): the ordinary create flow (payment/counterparty
    /// tagged), then the recurrence link — idempotent via the UQ_EXPENSE_RECURRENCE_SEQUENCE
    /// index, an already-generated month is returned as-is.
    /// </summary>
    Task<ExpenseOperationResult<SaveExpenseResultDto>> ConfirmRecurrenceAsync(ConfirmRecurrenceRequest request, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// The daily reminder pass (ADR-076 §11e-6): one EXPENSE.REMINDER notification per
    /// (model, professional) against the current month, deduplicated by
    /// (type, reference_key); returns the number of notifications created.
    /// </summary>
    Task<int> GenerateRecurrenceRemindersAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Storage for expense PDF attachments, kept apart from IExpenseService.
/// </summary>
public interface IExpenseAttachmentService
{
    /// <summary>
    /// The file name travels apart from the stream. The outcome comes back as an operation result
    /// carrying a status.
    /// </summary>
    Task<ExpenseOperationResult<ExpenseAttachmentDto>> UploadAsync(int expenseId, Stream content, string fileName, ExpenseActionContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike upload and delete, this takes no action context and returns the file directly rather
    /// than an operation result.
    /// </summary>
    Task<ExpenseAttachmentFile> OpenAsync(int attachmentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same operation-result contract as IExpenseService.DeleteAsync, keyed by the attachment id,
    /// not the expense id.
    /// </summary>
    Task<ExpenseOperationResult> DeleteAsync(int attachmentId, ExpenseActionContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Codes are numbered 01 to 11 in declaration order. A new code takes the next free number and
/// existing values stay unchanged.
/// </summary>
public static class ExpenseErrorCodes
{
    public const string AmountNotPositive = "ERR-M08-01";
    public const string CategoryRequired = "ERR-M08-02";
    /// <summary>
    /// Used when the VAT part is larger than the amount it belongs to.
    /// </summary>
    public const string VatExceedsAmount = "ERR-M08-03";
    public const string PeriodLocked = "ERR-M08-04";
    /// <summary>
    /// Named for the synchronized ACTE_LABO lot that UpdateAsync documents as Forbidden.
    /// </summary>
    public const string LabExpenseReadOnly = "ERR-M08-05";
    public const string AttachmentFormat = "ERR-M08-06";
    public const string AttachmentTooLarge = "ERR-M08-07";
    public const string SystemCategory = "ERR-M08-08";
    /// <summary>
    /// Same string as the ERR-M08-09 duplicate-name failure named on CreateSupplierAsync.
    /// </summary>
    public const string SupplierNameTaken = "ERR-M08-09";
    /// <summary>
    /// Pairs with the due-day range of 1 to 28 stated on CreateRecurrenceAsync.
    /// </summary>
    public const string RecurrenceDayOutOfRange = "ERR-M08-10";
    /// <summary>
    /// Reserved for reversal rows that may not be edited.
    /// </summary>
    public const string ReversalReadOnly = "ERR-M08-11";
}

/// <summary>
/// Numbering starts at 1, so default(ExpenseOperationStatus), which is 0, matches no named status.
/// </summary>
public enum ExpenseOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    Conflict = 5,
    /// <summary>
    /// These aliases share values with Success and Invalid, so Applied == Success is true. A switch
    /// cannot list an alias beside its target, and ToString may return either name.
    /// </summary>
    Applied = Success,
    Validation = Invalid,
    ValidationError = Invalid
}
