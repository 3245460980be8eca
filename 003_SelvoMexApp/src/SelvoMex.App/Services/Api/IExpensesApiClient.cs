using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Client de l'API des dépenses : le journal des dépenses, le CRUD d'une dépense, son annulation
/// et la création directe d'une immobilisation - tous scopés par le tenant côté serveur.
/// Les appels lèvent <see cref="Exceptions.ApiException"/>
/// (y compris `feature_not_activated` si le module n'est pas souscrit).
/// </summary>
public interface IExpensesApiClient
{
    /// <summary>Le journal des dépenses sur la période, éventuellement filtré par catégorie.</summary>
    Task<ExpenseJournalDto> GetJournalAsync(DateOnly fromDate, DateOnly toDate, int? categoryId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Le détail d'une dépense.</summary>
    Task<ExpenseDetailDto> GetExpenseAsync(int expenseId, CancellationToken cancellationToken = default);

    /// <summary>Saisit une dépense.</summary>
    Task<SaveExpenseResultDto> CreateAsync(SaveExpenseRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie une dépense.</summary>
    Task<SaveExpenseResultDto> UpdateAsync(int expenseId, SaveExpenseRequest request, CancellationToken cancellationToken = default);

    /// <summary>Supprime une dépense.</summary>
    Task DeleteAsync(int expenseId, CancellationToken cancellationToken = default);

    /// <summary>Annule une dépense.</summary>
    Task<ExpenseDetailDto> ReverseAsync(int expenseId, CancellationToken cancellationToken = default);

    /// <summary>Crée une immobilisation à partir d'une dépense.</summary>
    Task<ExpenseDetailDto> CreateFixedAssetAsync(CreateFixedAssetRequest request, CancellationToken cancellationToken = default);

    /// <summary>Joint un justificatif à une dépense (contenu binaire et nom de fichier).</summary>
    Task<ExpenseAttachmentDto> UploadAttachmentAsync(int expenseId, byte[] content, string fileName,
        CancellationToken cancellationToken = default);

    /// <summary>Récupère le contenu binaire d'un justificatif (pièce jointe d'une dépense).</summary>
    Task<byte[]> GetAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default);

    /// <summary>Supprime un justificatif.</summary>
    Task DeleteAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default);

    // --- Catégories de charges ---

    /// <summary>La liste des catégories de charges du tenant (actives seulement, sauf demande contraire).</summary>
    Task<IReadOnlyList<ExpenseCategoryDto>> GetCategoriesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Crée une catégorie de charges.</summary>
    Task<ExpenseCategoryDto> CreateCategoryAsync(SaveExpenseCategoryRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie une catégorie de charges.</summary>
    Task<ExpenseCategoryDto> UpdateCategoryAsync(int categoryId, SaveExpenseCategoryRequest request, CancellationToken cancellationToken = default);

    /// <summary>Archive ou ré-active une catégorie de charges.</summary>
    Task<ExpenseCategoryDto> SetCategoryActiveAsync(int categoryId, bool isActive, CancellationToken cancellationToken = default);

    /// <summary>
    /// Déplace la catégorie de charges d'un cran vers le haut ou vers le bas dans l'ordre
    /// d'affichage - rend la liste réordonnée.
    /// </summary>
    Task<IReadOnlyList<ExpenseCategoryDto>> MoveCategoryAsync(int categoryId, bool moveUp, CancellationToken cancellationToken = default);

    /// <summary>Indique si la TVA déductible est à afficher pour une dépense saisie à cette date.</summary>
    Task<bool> IsVatDeductibleVisibleAsync(DateOnly entryDate, CancellationToken cancellationToken = default);

    // --- Fournisseurs ---

    /// <summary>La liste des fournisseurs du tenant (actifs par défaut).</summary>
    Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Crée un fournisseur.</summary>
    Task<SupplierDto> CreateSupplierAsync(SaveSupplierRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie un fournisseur.</summary>
    Task<SupplierDto> UpdateSupplierAsync(int supplierId, SaveSupplierRequest request, CancellationToken cancellationToken = default);

    /// <summary>Désactive ou réactive un fournisseur.</summary>
    Task<SupplierDto> SetSupplierActiveAsync(int supplierId, bool isActive, CancellationToken cancellationToken = default);

    /// <summary>Le total des dépenses du fournisseur sur une période.</summary>
    Task<long> GetSupplierTotalAsync(int supplierId, DateOnly fromDate, DateOnly toDate, CancellationToken cancellationToken = default);

    // --- Charges récurrentes ---

    /// <summary>La liste des modèles de charge récurrente du tenant (actifs par défaut).</summary>
    Task<IReadOnlyList<RecurringExpenseDto>> GetRecurrencesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>Crée un modèle de charge récurrente.</summary>
    Task<RecurringExpenseDto> CreateRecurrenceAsync(SaveRecurringExpenseRequest request, CancellationToken cancellationToken = default);

    /// <summary>Modifie un modèle de charge récurrente.</summary>
    Task<RecurringExpenseDto> UpdateRecurrenceAsync(int recurrenceId, SaveRecurringExpenseRequest request, CancellationToken cancellationToken = default);

    /// <summary>Désactive ou réactive un modèle de charge récurrente.</summary>
    Task<RecurringExpenseDto> SetRecurrenceActiveAsync(int recurrenceId, bool isActive, CancellationToken cancellationToken = default);

    /// <summary>La file des charges récurrentes dues.</summary>
    Task<IReadOnlyList<PendingRecurrenceDto>> GetPendingRecurrencesAsync(CancellationToken cancellationToken = default);

    /// <summary>Confirme une charge récurrente - la dépense correspondante est saisie.</summary>
    Task<SaveExpenseResultDto> ConfirmRecurrenceAsync(ConfirmRecurrenceRequest request,
        CancellationToken cancellationToken = default);
}
