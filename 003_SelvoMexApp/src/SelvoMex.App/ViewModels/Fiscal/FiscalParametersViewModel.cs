using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// ViewModel de l'écran des paramètres fiscaux — paramètres versionnés,
/// barème IRG annuel, échelons du barème salarié avec import CSV. Une case
/// « afficher les périodes clôturées » élargit la lecture aux archives.
/// </summary>
public sealed partial class FiscalParametersViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>Plafond du fichier ouvert pour lecture — borne de prudence, un barème ne dépasse pas quelques Ko.</summary>
    private const int MaxScaleFileBytes = 512 * 1024;

    private readonly IFiscalApiClient _fiscal;
    private readonly IFilePickerService _filePicker;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<FiscalParametersViewModel> _logger;

    public FiscalParametersViewModel(
        IFiscalApiClient fiscal,
        IFilePickerService filePicker,
        LocalizationService localization,
        ISessionService session,
        SelvoMex.Domain.Abstractions.IClock clock,
        IMessenger messenger,
        ILogger<FiscalParametersViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        _filePicker = filePicker;
        _localization = localization;
        _session = session;
        _logger = logger;

        // Date préremplie = 1er janvier de l'année suivante — la convention la
        // plus courante pour une révision de barème.
        NewStartDate = new DateTime(clock.Today.Year + 1, 1, 1);
        // This is a separate field, so moving the import date leaves the parameter date unchanged.
        ScaleStartDate = NewStartDate;
        // The static lambda gets the recipient as r, so the registration captures nothing from
        // this instance.
        messenger.Register<FiscalParametersViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
    }

    /// <summary>Un utilisateur peut préparer une nouvelle version — réservé au gestionnaire, la barrière serveur le confirme.</summary>
    public bool CanEdit => _session.CurrentUser?.Role == UserRole.Admin;

    /// <inheritdoc/>
    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>Une nouvelle culture courante impose de recharger le référentiel.</summary>
    public void Receive(LanguageChangedMessage message) => _ = LoadAsync();

    /// <summary>Remplit le formulaire de préparation d'une version depuis la ligne choisie — code, valeur et unité repris ; commentaire et erreur remis à zéro.</summary>
    [RelayCommand]
    private void PrepareVersion(TaxParameterRow? row)
    {
        // A command invoked without a selected row leaves the form untouched.
        if (row is null)
        {
            return;
        }

        NewCode = row.Code;
        NewValueText = row.RawValue;
        IsPercent = row.IsPercent;
        NewComment = string.Empty;
        ErrorText = string.Empty;
    }

    /// <summary>Prépare une version d'un paramètre fiscal à la date de début choisie, puis recharge le référentiel.</summary>
    [RelayCommand]
    private async Task SaveParameterAsync()
    {
        // The role is checked again here because the command can run whatever the view enables.
        if (!CanEdit)
        {
            return;
        }

        var code = NewCode?.Trim();
        if (string.IsNullOrEmpty(code))
        {
            // An empty code, an invalid value and a missing date all report ERR_M15_14.
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }

        // Commas become dots before an invariant-culture parse, so "7,5" and "7.5" both give 7.5.
        // A comma can never act as a thousands separator, so "1,234.5" fails. Zero is accepted and
        // negatives are refused.
        if (!decimal.TryParse((NewValueText ?? string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            || value < 0m)
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }

        if (NewStartDate is not { } start)
        {
            ErrorText = _localization.GetErrorMessage("ERR_M15_14");
            return;
        }

        ErrorText = string.Empty;
        IsBusy = true;
        try
        {
            // DateOnly.FromDateTime drops the time part, so only the calendar day is sent.
            var request = new SaveTaxParameterRequest(
                code,
                value,
                IsPercent ? TaxParameterUnit.Percent : TaxParameterUnit.Amount,
                DateOnly.FromDateTime(start),
                NewComment);
            await _fiscal.SaveTaxParameterAsync(request);
            // Code, unit and start date are kept so another version of the same parameter can
            // follow. Only value and comment are cleared.
            NewValueText = string.Empty;
            NewComment = string.Empty;
            // LoadAsync clears ErrorText and drops IsBusy in its own finally, before the outer
            // finally runs.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            // Only the error code is logged, never the localized message.
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Importe un barème salarié IRG depuis un fichier CSV choisi par l'utilisateur — contenu envoyé tel quel avec la date d'application.</summary>
    [RelayCommand]
    private async Task ImportSalaryScaleAsync()
    {
        if (!CanEdit || ScaleStartDate is not { } startDate)
        {
            return;
        }

        var path = _filePicker.PickFile(
            _localization.GetString("Fiscal_Parameters_PickScale"),
            ["*.csv", "*.txt"]);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        ErrorText = string.Empty;
        ImportNotice = string.Empty;
        IsBusy = true;
        try
        {
            var info = new FileInfo(path);
            // The size is checked before any read. A file deleted after picking makes
            // FileInfo.Length throw FileNotFoundException, which the IOException handler catches.
            // The early return still runs finally, so IsBusy is reset.
            if (info.Length > MaxScaleFileBytes)
            {
                ErrorText = _localization.GetErrorMessage("ERR_M15_17");
                return;
            }

            // The content is sent unparsed. The server does all validation and returns the
            // imported count shown in ImportNotice.
            var csv = await File.ReadAllTextAsync(path);
            var request = new ImportIrgSalaryScaleRequest(DateOnly.FromDateTime(startDate), csv);
            var imported = await _fiscal.ImportSalaryScaleAsync(request);
            ImportNotice = _localization.GetFormattedString("Fiscal_Parameters_Imported", imported);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        catch (IOException ex)
        {
            // Read failures show the system message, not a localized one. They are logged under
            // the fixed code "IO".
            ErrorText = ex.Message;
            LogRefused("IO");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Charge le RÉFÉRENTIEL fiscal pour la case choisie — aucun paramètre fiscal n'est codé en dur côté IHM.</summary>
    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            var referential = await _fiscal.GetReferentialAsync(IncludeClosed);
            // Each collection is replaced rather than cleared, so the property change notification
            // rebinds the grids. If the call fails, the previous rows stay on screen.
            Parameters = new ObservableCollection<TaxParameterRow>(referential.Parameters.Select(TaxParameterRow.From));
            AnnualBrackets = new ObservableCollection<ScaleRow>(referential.AnnualBrackets.Select(ScaleRow.From));
            SalarySteps = new ObservableCollection<ScaleRow>(referential.SalarySteps.Select(ScaleRow.From));
            // This is set only after a successful load. A refused reload keeps the earlier banner
            // state.
            HasNoSalaryScale = SalarySteps.Count == 0;
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Recharge le référentiel dès que la case « afficher les périodes clôturées » change — une action de lecture, sans message de succès.</summary>
    partial void OnIncludeClosedChanged(bool value) => _ = LoadAsync();

    /// <summary>Paramètres fiscaux du référentiel affiché.</summary>
    [ObservableProperty]
    private ObservableCollection<TaxParameterRow> _parameters = new();

    /// <summary>Tranches du barème IRG annuel — affichées pour lecture.</summary>
    [ObservableProperty]
    private ObservableCollection<ScaleRow> _annualBrackets = new();

    /// <summary>Échelons du barème salarié — affichés pour lecture, alimentés par l'import CSV.</summary>
    [ObservableProperty]
    private ObservableCollection<ScaleRow> _salarySteps = new();

    /// <summary>Plage des périodes affichées — vrai élargit aux versions clôturées ; désactivé par défaut.</summary>
    [ObservableProperty]
    private bool _includeClosed;

    /// <summary>Aucun échelon de barème salarié chargé — affiche un bandeau d'avertissement sans bloquer l'usage.</summary>
    [ObservableProperty]
    private bool _hasNoSalaryScale;

    /// <summary>Code du paramètre préparé — identifie le paramètre à versionner, vérifié côté serveur.</summary>
    [ObservableProperty]
    private string _newCode = string.Empty;

    /// <summary>Valeur préparée d'une nouvelle version — décimal positif ou nul (<c>ERR_M15_14</c>).</summary>
    [ObservableProperty]
    private string _newValueText = string.Empty;

    /// <summary>Le paramètre préparé est un pourcentage — sinon, un montant.</summary>
    [ObservableProperty]
    private bool _isPercent = true;

    /// <summary>Date de début de la nouvelle version — défaut au 1er janvier de l'année suivante.</summary>
    [ObservableProperty]
    private DateTime? _newStartDate;

    /// <summary>Commentaire optionnel associé à la nouvelle version.</summary>
    [ObservableProperty]
    private string _newComment = string.Empty;

    /// <summary>Date d'effet préparée pour le barème importé — défaut au 1er janvier de l'année suivante.</summary>
    [ObservableProperty]
    private DateTime? _scaleStartDate;

    /// <summary>Bandeau de confirmation après un import — nombre de lignes importées.</summary>
    [ObservableProperty]
    private string _importNotice = string.Empty;

    /// <summary>Bandeau d'erreur exposé à l'écran — message localisé du refus.</summary>
    [ObservableProperty]
    private string _errorText = string.Empty;

    /// <summary>Refus journalisé en avertissement, codes d'erreur seuls.</summary>
    [LoggerMessage(EventId = 6610, Level = LogLevel.Warning, Message = "Référentiel fiscal refusé : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
