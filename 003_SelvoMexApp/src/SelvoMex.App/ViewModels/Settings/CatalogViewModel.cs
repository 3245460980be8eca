/*
 * Shows the clinic's dental-act catalogue with search and category filtering, and lets users add,
 * edit and delete acts and import medications from a CSV file. LoadAsync is the central step: it
 * asks the settings API for matching acts and maps each result to a display row in the current
 * language. The filter, delete and dialog-save paths all end by calling LoadAsync again. Every
 * remote call shares the same pattern: IsBusy is set for the duration, and an ApiException is
 * turned into ErrorText and logged by its error code.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>Catalogue des actes dentaires du cabinet - ECR-M18-03.</summary>
public sealed partial class CatalogViewModel : ViewModelBase
{
    /// <summary>
    /// Plafond de l'import de medicaments, conforme B5 : un CSV au-dela est rejete
    /// des le client, avant meme tout envoi.
    /// </summary>
    private const int MaxImportBytes = 2_097_152;

    private readonly ISettingsApiClient _settings;
    private readonly IFilePickerService _filePicker;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<CatalogViewModel> _logger;

    public CatalogViewModel(
        ISettingsApiClient settings,
        DentalActDialogViewModel actDialog,
        IFilePickerService filePicker,
        LocalizationService localization,
        ISessionService session,
        ILogger<CatalogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(actDialog);
        ArgumentNullException.ThrowIfNull(session);

        _settings = settings;
        _filePicker = filePicker;
        _localization = localization;
        _session = session;
        _logger = logger;

        ActDialog = actDialog;
        // Once the shared dialog saves a create or edit, the list is reloaded so it reflects the
        // server's state; ConfigureAwait(true) keeps the continuation on the captured context that
        // the bound properties are set from.
        ActDialog.Saved += async (_, _) => await LoadAsync().ConfigureAwait(true);

        // This must run after _localization is assigned, because the ObservableCollection
        // constructor enumerates BuildCategoryFilters at once and each label is looked up there.
        Categories = new ObservableCollection<CategoryFilter>(BuildCategoryFilters());
    }

    [ObservableProperty]
    public partial ObservableCollection<DentalActRow> Acts { get; set; } =
        new ObservableCollection<DentalActRow>();

    [ObservableProperty]
    public partial ObservableCollection<CategoryFilter> Categories { get; set; } =
        new ObservableCollection<CategoryFilter>();

    [ObservableProperty]
    public partial ActCategory? SelectedCategory { get; set; }

    [ObservableProperty]
    public partial string? Search { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    [ObservableProperty]
    public partial string? NoticeText { get; set; }

    /// <summary>Fenetre de saisie d'un acte, partagee par l'ajout et la modification.</summary>
    public DentalActDialogViewModel ActDialog { get; }

    /// <summary>Vrai lorsqu'aucun acte ne correspond - ECR-M18-03.</summary>
    public bool HasNoActs => Acts.Count == 0;

    /// <summary>Seul l'administrateur construit le catalogue - ECR-M18-03.</summary>
    public bool CanEdit =>
        _session.CurrentUser is { Role: UserRole.Admin };

    /// <inheritdoc />
    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;

        try
        {
            // Search and SelectedCategory are passed as they stand, so a null category asks for
            // every category.
            var acts = await _settings.ListActsAsync(Search, SelectedCategory).ConfigureAwait(true);
            var rows = new ObservableCollection<DentalActRow>();
            foreach (var act in acts.Select(ToRow))
            {
                rows.Add(act);
            }

            // Replacing the whole collection raises a single change for Acts instead of one per
            // row.
            Acts = rows;
            // HasNoActs is computed, not generated, so its change has to be raised by hand; it is
            // only refreshed when the load succeeds.
            OnPropertyChanged(nameof(HasNoActs));
        }
        catch (ApiException refused)
        {
            ErrorText = _localization.Describe(refused);
            LogRefused(refused.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task FilterByCategoryAsync(CategoryFilter? filter)
    {
        // A null filter, or the "all" entry whose Category is null, clears the category
        // restriction.
        SelectedCategory = filter?.Category;

        foreach (var entry in Categories)
        {
            // Exactly one entry ends up selected. For example, with SelectedCategory null only the
            // "all" entry matches, because its Category is also null.
            entry.IsSelected = entry.Category == SelectedCategory;
        }

        await LoadAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task NewActAsync()
    {
        NoticeText = null;
        await ActDialog
            .OpenForCreateAsync(SelectedCategory ?? ActCategory.Conservative)
            .ConfigureAwait(true);
    }

    [RelayCommand]
    private void EditAct(DentalActRow? act)
    {
        if (act is null)
        {
            return;
        }

        NoticeText = null;
        ActDialog.OpenForEdit(act.Source);
    }

    [RelayCommand]
    private async Task DeleteActAsync(DentalActRow? act)
    {
        if (act is null)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;
        NoticeText = null;

        try
        {
            // The reload only runs when the delete succeeds. The nested LoadAsync already clears
            // IsBusy in its own finally, before this method's finally runs.
            await _settings.DeleteActAsync(act.Source.Id).ConfigureAwait(true);
            LogActRemoved(act.Source.Id);
            await LoadAsync().ConfigureAwait(true);
        }
        catch (ApiException refused)
        {
            ErrorText = _localization.Describe(refused);
            LogRefused(refused.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Importe des medicaments a partir d'un fichier CSV - ECR-M18-03 B5.</summary>
    [RelayCommand]
    private async Task ImportMedicationsAsync()
    {
        ErrorText = null;
        NoticeText = null;

        var path = _filePicker.PickFile(
            _localization.GetString("Catalog_ImportFilter"),
            ["*.csv"]);
        // A cancelled picker returns before IsBusy is set, so no busy state is shown.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        IsBusy = true;

        try
        {
            // The whole file is read before its size is checked.
            var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
            // The test is strictly greater than: a file of exactly 2,097,152 bytes (2 MiB) is
            // sent, while 2,097,153 bytes is rejected without any API call.
            if (bytes.Length > MaxImportBytes)
            {
                ErrorText = _localization.GetErrorMessage("ERR_M18_09");
                // Returning from inside the try still runs the finally, which clears IsBusy.
                return;
            }

            // Only the file name goes with the bytes, never the local directory path.
            var result = await _settings
                .ImportMedicationsAsync(bytes, Path.GetFileName(path))
                .ConfigureAwait(true);

            // The report shows the server's added, ignored and failed counts as returned.
            NoticeText = _localization.GetFormattedString(
                "Catalog_ImportReport",
                result.Added,
                result.Ignored,
                result.Failed);
            LogMedicationsImported(result.Added, result.Ignored, result.Failed);
        }
        catch (ApiException refused)
        {
            ErrorText = _localization.Describe(refused);
            LogRefused(refused.ErrorCode);
        }
        catch (IOException failure)
        {
            // Local read failures show the exception message directly and are not logged, unlike
            // API refusals.
            ErrorText = failure.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void DismissNotice() => NoticeText = null;

    private IEnumerable<CategoryFilter> BuildCategoryFilters()
    {
        // The "all categories" entry comes first and starts selected, which matches
        // SelectedCategory's initial null.
        yield return new CategoryFilter(category: null, _localization.GetString("Catalog_AllCategories"))
        {
            IsSelected = true
        };

        // One entry is made per ActCategory value, in enum value order. Each label key is built
        // from the value's name, such as ActCategory_ followed by that name.
        foreach (var category in Enum.GetValues<ActCategory>())
        {
            yield return new CategoryFilter(category, _localization.GetEnumLabel($"ActCategory_{category}"));
        }
    }

    private DentalActRow ToRow(SelvoMex.Domain.Contracts.Settings.DentalActListItemDto act)
    {
        var labelLanguage = _localization.CurrentLanguage;
        // Arabic selects LabelAr; any other current language falls back to LabelFr.
        var label = labelLanguage == Domain.Enums.Language.Ar ? act.LabelAr : act.LabelFr;

        // The DTO is kept as Source so that edit and delete can reach its full data and Id.
        return new DentalActRow(
            act,
            Code: act.Code,
            Label: label,
            CategoryText: _localization.GetEnumLabel($"ActCategory_{act.Category}"),
            PriceText: PaymentText.FormatAmountDa(_localization, act.PriceCts),
            IsActive: act.IsActive,
            IsReferenced: act.IsReferenced);
    }

    /// <summary>
    /// The logging source generator supplies the bodies of these partial methods.
    /// </summary>
    [LoggerMessage(EventId = 6694, Level = LogLevel.Information, Message = "Acte {ActId} retire du catalogue depuis ECR-M18-03")]
    private partial void LogActRemoved(int actId);

    [LoggerMessage(EventId = 6695, Level = LogLevel.Information, Message = "Import de medicaments : {Added} ajoutes, {Ignored} ignores, {Failed} en erreur")]
    private partial void LogMedicationsImported(int added, int ignored, int failed);

    [LoggerMessage(EventId = 6696, Level = LogLevel.Warning, Message = "Geste refuse sur ECR-M18-03 : {ErrorCode}")]
    private partial void LogRefused(string? errorCode);
}

/// <summary>
/// Ligne du catalogue des actes - ECR-M18-03.
/// </summary>
/// <remarks>Le libelle est celui de la langue courante ; le prix est affiche en DA.</remarks>
public sealed record DentalActRow(
    SelvoMex.Domain.Contracts.Settings.DentalActListItemDto Source,
    string Code,
    string Label,
    string CategoryText,
    string PriceText,
    bool IsActive,
    bool IsReferenced);
