/*
 * Drives a dialog that builds a named prescription template from lines, either fresh, seeded from
 * cloned existing rows, or loaded from the server for editing. Lines arrive through events of the
 * injected medication search and are stored in Lines. Every open and every close goes through
 * Reset, which clears the template id, name, lines, selection, error and search. Saving validates
 * the lines locally and maps them to request records. It then calls update when a template id was
 * loaded and create otherwise, raising TemplateSaved and closing on success. API failures store
 * the server error code in ErrorKey, whose text is resolved again on each language change.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Prescriptions;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>
/// Saisie d'un type d'ordonnance : nom du type + lignes ajoutées depuis la recherche de médicament.
/// Utilisé en création (OpenForCreate), en édition (OpenForEditAsync) et à partir de lignes existantes (OpenForLines).
/// S'abonne à LanguageChangedMessage pour republier le message d'erreur.
/// </summary>
public partial class PrescriptionTemplateDialogViewModel
    : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Error keys returned by ValidateLocally, in priority order: an empty line list is reported
    /// before any missing dosage.
    /// </summary>
    private const string NoLineKey = "ERR_M04_02";
    private const string DosageRequiredKey = "ERR_M04_03";

    private readonly IPrescriptionsApiClient _prescriptions;
    private readonly LocalizationService _localization;
    private readonly ILogger<PrescriptionTemplateDialogViewModel> _logger;
    /// <summary>
    /// Id of the template being edited. Only a successful load in OpenForEditAsync sets it, so a
    /// null value makes SaveAsync create a new template.
    /// </summary>
    private int? _templateId;

    public PrescriptionTemplateDialogViewModel(
        IPrescriptionsApiClient prescriptions,
        LocalizationService localization,
        MedicationSearchViewModel search,
        IMessenger messenger,
        ILogger<PrescriptionTemplateDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(messenger);
        _prescriptions = prescriptions;
        _localization = localization;
        _logger = logger;

        Search = search;
        Search.MedicationChosen += OnMedicationChosen;
        Search.FreeTextRequested += OnFreeTextRequested;
        // Keeps IsEmpty in step with every add and remove, including the Clear done by Reset.
        Lines.CollectionChanged += (_, _) => OnLinesChanged();

        // This instance is registered as recipient, and the static lambda forwards to Receive so
        // the error text is translated again when the language changes.
        messenger.Register<PrescriptionTemplateDialogViewModel, LanguageChangedMessage>(
            this, static (r, m) => r.Receive(m));
    }

    /// <summary>Levé après un enregistrement réussi (création ou édition), avec le type renvoyé par le serveur.</summary>
    public event EventHandler<PrescriptionTemplateDto>? TemplateSaved;

    public MedicationSearchViewModel Search { get; }

    public ObservableCollection<PrescriptionLineRow> Lines { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string name = string.Empty;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineCommand))]
    private PrescriptionLineRow? selectedLine;

    [ObservableProperty]
    private bool isEmpty = true;

    [ObservableProperty]
    private string? errorText;

    protected override void OnErrorKeyUpdated()
    {
        // ErrorKey holds a stable code and ErrorText holds its translation in the current
        // language; a null key clears the text.
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);
    }

    public void Receive(LanguageChangedMessage message) => OnErrorKeyUpdated();

    /// <summary>Ouvre le dialogue sur des lignes déjà saisies ; le nom de type est à remplir dans le dialogue.
    /// Les lignes sont clonées pour ne pas lier les deux collections.</summary>
    public void OpenForLines(IEnumerable<PrescriptionLineRow> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        Reset();
        foreach (var line in lines)
        {
            Lines.Add(line.Clone());
        }
        IsOpen = true;
    }

    /// <summary>Ouvre le dialogue en création.</summary>
    public void OpenForCreate()
    {
        Reset();
        IsOpen = true;
    }

    /// <summary>Ouvre le dialogue en édition d'un type existant, chargé depuis le serveur.</summary>
    public async Task OpenForEditAsync(int templateId)
    {
        Reset();
        // The dialog is shown before the load so the busy state is visible. A failed load leaves
        // it open with the error shown and an empty form whose template id stays null.
        IsOpen = true;
        try
        {
            IsBusy = true;
            var template = await _prescriptions.GetTemplateAsync(templateId);
            _templateId = template.Id;
            Name = template.Name;
            foreach (var line in template.Lines)
            {
                Lines.Add(ToRow(line));
            }
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Close();

    [RelayCommand(CanExecute = nameof(CanRemoveLine))]
    private void RemoveLine(PrescriptionLineRow? row)
    {
        // An explicit command parameter wins over the current selection; CanRemoveLine applies the
        // same rule, so the command's enabled state matches the row that would be removed.
        var target = row ?? SelectedLine;
        if (target is not null)
        {
            Lines.Remove(target);
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Local checks run before any request is built, so an empty list or a blank dosage never
        // reaches the server.
        var validationKey = ValidateLocally();
        if (validationKey is not null)
        {
            ErrorKey = validationKey;
            return;
        }

        var request = new SavePrescriptionTemplateRequest(
            Name.Trim(),
            BuildLineRequests());
        try
        {
            IsBusy = true;
            // Clearing the error before the call removes a previous failure message while the
            // request runs.
            ErrorKey = null;
            var saved = _templateId is { } id
                ? await _prescriptions.UpdateTemplateAsync(id, request)
                : await _prescriptions.CreateTemplateAsync(request);
            LogTemplateSaved(saved.Id, saved.Lines.Count);
            // Listeners get the server's copy of the template before Close resets the form.
            TemplateSaved?.Invoke(this, saved);
            Close();
        }
        catch (ApiException ex)
        {
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanRemoveLine(PrescriptionLineRow? row) => (row ?? SelectedLine) is not null;
    /// <summary>
    /// A name made only of spaces keeps Save disabled. Name changes re-evaluate this because Name
    /// notifies SaveCommand, while the line rules are only checked when Save runs.
    /// </summary>
    private bool CanSave() => Name.Trim().Length > 0;

    private void OnMedicationChosen(object? sender, MedicationSuggestion suggestion)
    {
        // The search instance raises its events whether or not the dialog is open, so picks made
        // while it is closed are dropped here.
        if (!IsOpen)
        {
            return;
        }
        Lines.Add(new PrescriptionLineRow(
            suggestion.Id,
            suggestion.DisplayLabel,
            suggestion.Inn,
            suggestion.Strength,
            suggestion.HasDoseCalculatorRule));
    }

    private void OnFreeTextRequested(object? sender, string freeText)
    {
        if (!IsOpen)
        {
            return;
        }
        Lines.Add(new PrescriptionLineRow(freeText));
    }

    /// <summary>Aucune ligne ou dosage vide ; le nom du type est contrôlé à part (CanSave).</summary>
    private string? ValidateLocally()
    {
        if (Lines.Count == 0)
        {
            return NoLineKey;
        }
        return Lines.Any(line => string.IsNullOrWhiteSpace(line.Dosage))
            ? DosageRequiredKey
            : null;
    }

    /// <summary>
    /// Blank dosages become null and the others are trimmed. Durations that don't parse to a
    /// positive day count are sent as null.
    /// </summary>
    private List<PrescriptionLineRequest> BuildLineRequests() => Lines
        .Select(line => new PrescriptionLineRequest(
            line.MedicationId,
            line.FreeText,
            string.IsNullOrWhiteSpace(line.Dosage) ? null : line.Dosage.Trim(),
            ParseDuration(line.DurationText)))
        .ToList();

    /// <summary>
    /// Parses with the invariant culture after trimming: "7" gives 7, while "0", "-3", "abc" or an
    /// empty string give null.
    /// </summary>
    private static int? ParseDuration(string durationText)
    {
        return int.TryParse(
            durationText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
            && days > 0 ? days : null;
    }

    private static PrescriptionLineRow ToRow(PrescriptionTemplateLineDto line)
    {
        // Lines with a medication id become medication rows labelled by the shared formatter,
        // without a dose calculator rule. Other lines become free-text rows, with an absent text
        // becoming empty.
        var row = line.MedicationId is { } medicationId
            ? new PrescriptionLineRow(
                medicationId,
                PrescriptionTextFormatter.FormatMedication(
                    line.MedicationCommercialName, line.MedicationStrength, line.MedicationForm),
                line.MedicationInn ?? string.Empty,
                line.MedicationStrength ?? string.Empty,
                hasDoseCalculatorRule: false)
            : new PrescriptionLineRow(line.FreeText ?? string.Empty);
        row.Dosage = line.Dosage;
        // The duration round-trips as invariant text: 14 days becomes "14", which ParseDuration
        // turns back into 14.
        row.DurationText = line.DurationDays is { } days
            ? days.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        return row;
    }

    private void OnLinesChanged()
    {
        IsEmpty = Lines.Count == 0;
    }

    private void Close()
    {
        // Closing resets all state so the next open starts from an empty form.
        IsOpen = false;
        Reset();
    }

    private void Reset()
    {
        _templateId = null;
        Name = string.Empty;
        Lines.Clear();
        SelectedLine = null;
        ErrorKey = null;
        Search.Clear();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Ordonnance type {TemplateId} enregistree ({LineCount} lignes, RG-M04-019)")]
    private partial void LogTemplateSaved(int templateId, int lineCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Enregistrement d'ordonnance type en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
