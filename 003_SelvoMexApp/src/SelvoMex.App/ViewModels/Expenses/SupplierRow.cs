/*
 * Wraps one supplier record as a bindable row, passing its fields through and computing five
 * observable display strings in ApplyLabels. Blank phone, address and notes show the localized
 * no-value text. The expense count is both displayed and used to derive IsReferenced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Expenses;

namespace SelvoMex.App.ViewModels.Expenses;

public sealed partial class SupplierRow : ObservableObject
{
    private readonly SupplierDto _dto;

    [ObservableProperty]
    private string phoneText = string.Empty;

    [ObservableProperty]
    private string addressText = string.Empty;

    [ObservableProperty]
    private string notesText = string.Empty;

    [ObservableProperty]
    private string expenseCountText = string.Empty;

    [ObservableProperty]
    private string actionText = string.Empty;

    private SupplierRow(LocalizationService localization, SupplierDto dto)
    {
        _dto = dto;
        ApplyLabels(localization);
    }

    public int Id => _dto.Id;
    public string Name => _dto.Name;
    public string? Phone => _dto.Phone;
    public string? Address => _dto.Address;
    public string? Notes => _dto.Notes;
    public bool IsActive => _dto.IsActive;
    /// <summary>
    /// True once at least one expense counts against this supplier. A count of zero gives false.
    /// </summary>
    public bool IsReferenced => _dto.ExpenseCount > 0;

    public static SupplierRow From(LocalizationService localization, SupplierDto dto)
    {
        // Only the record is checked here. A null localization throws from ApplyLabels during
        // construction.
        ArgumentNullException.ThrowIfNull(dto);
        return new SupplierRow(localization, dto);
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        PhoneText = ExpenseText.OrDash(localization, _dto.Phone);
        AddressText = ExpenseText.OrDash(localization, _dto.Address);
        NotesText = ExpenseText.OrDash(localization, _dto.Notes);
        // The count is formatted for the current culture, so 1234 shows as 1,234 under an English
        // culture.
        ExpenseCountText = ExpenseText.FormatCount(_dto.ExpenseCount);
        // The action names the opposite of the current state, so an active supplier shows the
        // deactivate text.
        ActionText = localization.GetString(_dto.IsActive ? "Expenses_Ref_Deactivate" : "Expenses_Ref_Activate");
    }
}
