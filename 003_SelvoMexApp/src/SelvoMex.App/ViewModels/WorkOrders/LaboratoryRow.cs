/*
 * Wraps one laboratory DTO as a bindable row. Raw values are read straight from the DTO, while
 * display strings are stored in observable properties, so calling ApplyLabels again recomputes
 * them and notifies bindings. Rows are built only through From, which rejects a null DTO before
 * the constructor fills the labels.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.WorkOrders;

namespace SelvoMex.App.ViewModels.WorkOrders;

public sealed partial class LaboratoryRow : ObservableObject
{
    private readonly LaboratoryDto _dto;

    [ObservableProperty]
    private string phoneText = string.Empty;

    [ObservableProperty]
    private string addressText = string.Empty;

    [ObservableProperty]
    private string notesText = string.Empty;

    [ObservableProperty]
    private string openWorkOrderCountText = string.Empty;

    [ObservableProperty]
    private string actionText = string.Empty;

    private LaboratoryRow(LocalizationService localization, LaboratoryDto dto)
    {
        _dto = dto;
        // A null localization throws here, so no row is returned without its label texts set.
        ApplyLabels(localization);
    }

    public int Id => _dto.Id;
    public string Name => _dto.Name;
    public string Phone => _dto.Phone;
    public string Address => _dto.Address;
    public string Notes => _dto.Notes;
    public bool IsActive => _dto.IsActive;
    public int OpenWorkOrderCount => _dto.OpenWorkOrderCount;
    /// <summary>
    /// A count of zero, or a negative count, reads as having no open work orders.
    /// </summary>
    public bool HasOpenWorkOrders => _dto.OpenWorkOrderCount > 0;

    public static LaboratoryRow From(LocalizationService localization, LaboratoryDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        return new LaboratoryRow(localization, dto);
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        PhoneText = WorkOrderText.OrDash(localization, _dto.Phone);
        AddressText = WorkOrderText.OrDash(localization, _dto.Address);
        NotesText = WorkOrderText.OrDash(localization, _dto.Notes);
        OpenWorkOrderCountText = WorkOrderText.FormatCount(_dto.OpenWorkOrderCount);
        // The action label names the opposite of the current state, so an active laboratory gets
        // the deactivate text.
        ActionText = localization.GetString(_dto.IsActive ? "WorkOrders_Lab_Deactivate" : "WorkOrders_Lab_Activate");
    }
}
