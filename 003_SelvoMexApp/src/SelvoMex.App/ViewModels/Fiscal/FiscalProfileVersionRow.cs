/*
 * Wraps one fiscal profile DTO as a bindable row. The factory checks its arguments, then the
 * constructor copies the DTO's fields, formats the effective date and builds two localized display
 * strings. Only IdentityText and StateText raise change notifications, so calling ApplyLabels
 * again rebuilds just those two strings while the copied fields stay fixed.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SelvoMex.App.ViewModels.Fiscal;

public sealed partial class FiscalProfileVersionRow : ObservableObject
{
    [ObservableProperty]
    private string identityText = string.Empty;

    [ObservableProperty]
    private string stateText = string.Empty;

    private FiscalProfileVersionRow(SelvoMex.App.Services.LocalizationService localization, SelvoMex.Domain.Contracts.Fiscal.FiscalProfileDto dto)
    {
        Source = dto;
        Id = dto.Id;
        BusinessName = dto.BusinessName;
        Nif = dto.Nif;
        Nis = dto.Nis;
        TaxArticle = dto.TaxArticle;
        TaxOffice = dto.TaxOffice;
        IsActive = dto.IsActive;
        EffectiveFromText = FiscalText.FormatDate(dto.EffectiveFrom);
        // This must run last, because ApplyLabels reads Nif, Nis, TaxArticle and IsActive.
        ApplyLabels(localization);
    }

    public SelvoMex.Domain.Contracts.Fiscal.FiscalProfileDto Source { get; }
    public int Id { get; }
    public string BusinessName { get; }
    public string Nif { get; }
    public string Nis { get; }
    public string TaxArticle { get; }
    public string TaxOffice { get; }
    public bool IsActive { get; }
    public string EffectiveFromText { get; }

    public static FiscalProfileVersionRow From(SelvoMex.App.Services.LocalizationService localization, SelvoMex.Domain.Contracts.Fiscal.FiscalProfileDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new FiscalProfileVersionRow(localization, dto);
    }

    public void ApplyLabels(SelvoMex.App.Services.LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // For example, Nif "123", a blank Nis and TaxArticle "7" give two formatted parts joined
        // by " · ". If all three are blank, the result is an empty string.
        IdentityText = string.Join(" · ", new[]
        {
            Labelled(localization, "Fiscal_Field_Nif", Nif),
            Labelled(localization, "Fiscal_Field_Nis", Nis),
            Labelled(localization, "Fiscal_Field_TaxArticle", TaxArticle),
        }.Where(part => part is { Length: > 0 }));
        // Inactive rows get an empty state text.
        StateText = IsActive ? localization.GetString("Fiscal_Version_Active") : string.Empty;
    }

    /// <summary>
    /// Null or whitespace-only values return empty here, and the Where filter above then drops
    /// them.
    /// </summary>
    private static string Labelled(SelvoMex.App.Services.LocalizationService localization, string key, string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : localization.GetFormattedString(key, value);
}
