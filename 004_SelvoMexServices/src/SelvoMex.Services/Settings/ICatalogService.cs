/*
 * Declares the catalog contract for dental acts and medication import. Acts can be listed with an
 * optional text search and category filter, created, updated or deleted, and SuggestCodeAsync
 * returns a code string for a category. Writes take a SettingActionContext and answer with a
 * SettingOperationResult. Medications arrive as a raw Stream and produce an import summary inside
 * the result.
 */
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Settings;

public interface ICatalogService
{
    Task<IReadOnlyList<DentalActListItemDto>> ListActsAsync(
        string? search = null,
        ActCategory? category = null,
        CancellationToken cancellationToken = default);

    Task<string> SuggestCodeAsync(
        ActCategory category,
        CancellationToken cancellationToken = default);

    Task<SettingOperationResult<DentalActListItemDto>> CreateActAsync(
        SaveDentalActRequest request,
        SettingActionContext context,
        CancellationToken cancellationToken = default);

    Task<SettingOperationResult<DentalActListItemDto>> UpdateActAsync(
        int actId,
        SaveDentalActRequest request,
        SettingActionContext context,
        CancellationToken cancellationToken = default);

    Task<SettingOperationResult> DeleteActAsync(
        int actId,
        SettingActionContext context,
        CancellationToken cancellationToken = default);

    Task<SettingOperationResult<MedicationImportResultDto>> ImportMedicationsAsync(
        Stream content,
        SettingActionContext context,
        CancellationToken cancellationToken = default);
}
