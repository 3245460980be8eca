using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>ViewModel du dialogue de fiche d'acte dentaire (création / modification) du module Paramètres.
/// La validation définitive est faite par l'API — un refus revient sous forme de texte d'erreur dans le
/// dialogue.</summary>
public sealed partial class DentalActDialogViewModel : ViewModelBase
{
    private readonly ISettingsApiClient _settings;
    private readonly LocalizationService _localization;
    private readonly ILogger<DentalActDialogViewModel> _logger;
    private int? _actId;

    public DentalActDialogViewModel(
        ISettingsApiClient settings,
        LocalizationService localization,
        ILogger<DentalActDialogViewModel> logger)
    {
        _settings = settings;
        _localization = localization;
        _logger = logger;
        BuildCategories();
    }

    /// <summary>Catégories offertes au sélecteur — toutes celles de l'enum du domaine, libellées via
    /// <c>ActCategory_{Nom}</c>. Reconstruite à chaque ouverture pour suivre un changement de langue.</summary>
    public IReadOnlyList<CategoryOption> AvailableCategories { get; private set; } = [];

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private bool isCreateMode;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string code = string.Empty;

    [ObservableProperty]
    private string labelFr = string.Empty;

    [ObservableProperty]
    private string labelAr = string.Empty;

    [ObservableProperty]
    private string priceText = string.Empty;

    [ObservableProperty]
    private bool isActive = true;

    [ObservableProperty]
    private bool isReferenced;

    [ObservableProperty]
    private CategoryOption? selectedCategory;

    [ObservableProperty]
    private string errorText = string.Empty;

    /// <summary>Déclenché quand la fiche a bien été créée ou modifiée côté serveur.</summary>
    public event EventHandler? Saved;

    /// <summary>Ouvre le dialogue en mode création avec la catégorie fournie et des champs vides, puis
    /// pré-remplit le code avec la suggestion du serveur ; en cas d'échec, la suggestion est ignorée et la saisie
    /// reste manuelle.</summary>
    public async Task OpenForCreateAsync(ActCategory category)
    {
        // Rebuilt before SelectedCategory is set so the selection is taken from the list the
        // selector now shows, in the current language.
        BuildCategories();
        // A null id makes SaveAsync create instead of update.
        _actId = null;
        IsCreateMode = true;
        IsReferenced = false;
        Title = _localization.GetString("Catalog_NewAct");
        LabelFr = string.Empty;
        LabelAr = string.Empty;
        PriceText = string.Empty;
        IsActive = true;
        ErrorText = string.Empty;
        // First throws if the category is not a defined enum value; the list just rebuilt holds
        // one option per defined value.
        SelectedCategory = AvailableCategories.First(c => c.Value == category);
        // Cleared and the dialog opened before the await, so it shows at once; Code is assigned
        // when the suggestion returns, replacing whatever the field holds then.
        Code = string.Empty;
        IsOpen = true;
        try
        {
            var suggestion = await _settings.SuggestActCodeAsync(category);
            Code = suggestion;
        }
        catch (ApiException expected)
        {
            LogSuggestionFailed(expected.ErrorCode);
        }
    }

    /// <summary>Ouvre le dialogue pré-rempli avec la fiche fournie — code, libellés fr et ar, catégorie, prix
    /// (affiché à la manière des montants de paiement), état actif et indicateur de référencement.</summary>
    public void OpenForEdit(DentalActListItemDto act)
    {
        ArgumentNullException.ThrowIfNull(act);

        BuildCategories();
        _actId = act.Id;
        IsCreateMode = false;
        IsReferenced = act.IsReferenced;
        Title = act.Code;
        Code = act.Code;
        LabelFr = act.LabelFr;
        LabelAr = act.LabelAr;
        PriceText = PaymentText.FormatAmount(act.PriceCts);
        IsActive = act.IsActive;
        ErrorText = string.Empty;
        SelectedCategory = AvailableCategories.First(c => c.Value == act.Category);
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorText = string.Empty;
        // All three text fields are required; one shared message covers whichever is blank.
        if (string.IsNullOrWhiteSpace(Code) || string.IsNullOrWhiteSpace(LabelFr) || string.IsNullOrWhiteSpace(LabelAr))
        {
            ErrorText = _localization.GetFormattedErrorMessage("ERR_M18_13", _localization.GetString("Catalog_ColLabel"));
            return;
        }
        // Price is held in cents; zero is accepted, negative or unparsable text is rejected before
        // any server call.
        if (!PaymentText.TryParseAmountCts(PriceText, out var priceCts) || priceCts < 0)
        {
            ErrorText = _localization.GetErrorMessage("ERR_M18_05");
            return;
        }
        IsBusy = true;
        try
        {
            // Falls back to OralSurgery only if the selector has been cleared, since both open
            // methods set a selection.
            var request = new SaveDentalActRequest(Code.Trim(), LabelFr.Trim(), LabelAr.Trim(), SelectedCategory?.Value ?? ActCategory.OralSurgery, priceCts, IsActive);
            if (_actId is { } actId)
            {
                await _settings.UpdateActAsync(actId, request);
            }
            else
            {
                await _settings.CreateActAsync(request);
            }
            // Closing and raising Saved happen only after the server accepted; a refusal leaves
            // the dialog open with its error text.
            IsOpen = false;
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException refused)
        {
            ErrorText = _localization.Describe(refused);
            LogRefused(refused.ErrorCode);
        }
        finally
        {
            // Reset in finally so a failure of any kind never leaves the dialog busy.
            IsBusy = false;
        }
    }

    private void BuildCategories()
    {
        var categories = new List<CategoryOption>();
        // One option per enum value, in declaration order; e.g. OralSurgery is labelled from key
        // ActCategory_OralSurgery.
        categories.AddRange(Enum.GetValues<ActCategory>().Select(c => new CategoryOption(c, _localization.GetEnumLabel($"ActCategory_{c}"))));
        AvailableCategories = categories.AsReadOnly();
        // The private setter does not notify, so the binding is refreshed by hand.
        OnPropertyChanged(nameof(AvailableCategories));
    }

    /// <summary>Paire valeur-libellé pour le sélecteur de catégorie du dialogue de fiche d'acte dentaire.</summary>
    public sealed record CategoryOption(ActCategory Value, string Label);

    [LoggerMessage(EventId = 6697, Level = LogLevel.Debug, Message = "Suggestion de code d'acte indisponible : {ErrorCode} — saisie manuelle")]
    private partial void LogSuggestionFailed(string errorCode);

    [LoggerMessage(EventId = 6698, Level = LogLevel.Warning, Message = "Fiche d'acte refusee : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
