using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Patients;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Documents;

/// <summary>
/// Dialogue d'emission de documents depuis la fiche du dossier d'un patient :
/// attestation de soins et fiche de soins, consultation concernee, periode, heure
/// souhaitee de debut et heure souhaitee de fin pour l'attestation.<para/>
/// L'emission s'effectue depuis l'apercu partage, qui sert de garde-fou : le
/// document n'est emis qu'a la validation de l'apercu.
/// </summary>
public sealed partial class DocumentEmissionViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private const string InconsistentHoursKey = "ERR_M05_03";

    /// <summary>
    /// The escaped colon is a literal, so the culture's time separator plays no part. Both "09:30"
    /// and "9:30" parse, while FormatTime always writes two-digit hours, for example 9:05 as
    /// "09:05".
    /// </summary>
    private static readonly string[] TimeFormats = ["HH\\:mm", "H\\:mm"];
    private static readonly string[] ParameterErrorKeys = ["ERR_M05_02", "ERR_M05_03"];

    private readonly IDocumentsApiClient _documents;
    private readonly IPatientsApiClient _patients;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<DocumentEmissionViewModel> _logger;
    private int _patientId;
    private int _prefilledConsultationId;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private DocumentConsultationOption? selectedConsultation;

    [ObservableProperty]
    private DateTime? fromDate;

    [ObservableProperty]
    private DateTime? toDate;

    [ObservableProperty]
    private bool hasConsultations;

    [ObservableProperty]
    private string? errorText;

    private IReadOnlyList<ConsultationDto> _consultations = [];

    public ObservableCollection<DocumentConsultationOption> Consultations { get; } = [];

    [ObservableProperty]
    private DocumentType selectedType = DocumentType.MedicalCertificate;

    [ObservableProperty]
    private string startTimeText = string.Empty;

    [ObservableProperty]
    private string endTimeText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPeriodEditable))]
    private bool isWholeHistory = true;

    public DocumentEmissionViewModel(
        IDocumentsApiClient documents,
        IPatientsApiClient patients,
        PrintPreviewViewModel printPreview,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<DocumentEmissionViewModel> logger)
    {
        // Only these two are dereferenced in the constructor. The other dependencies are stored as
        // given.
        ArgumentNullException.ThrowIfNull(printPreview);
        ArgumentNullException.ThrowIfNull(messenger);
        _documents = documents;
        _patients = patients;
        _localization = localization;
        _clock = clock;
        _logger = logger;
        PrintPreview = printPreview;
        messenger.Register<DocumentEmissionViewModel, LanguageChangedMessage>(this,
            (recipient, message) => recipient.Receive(message));
    }

    /// <summary>
    /// Remonte le succes de l'emission vers l'orchestration de la fiche patient.
    /// </summary>
    public event EventHandler<DocumentType>? DocumentEmitted;

    /// <summary>Apercu modal partage, couche au-dessus du dialogue.</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>
    /// Champs de periode desactives tant que « Toute l'histoire du patient »
    /// est coche.
    /// </summary>
    public bool IsPeriodEditable => !IsWholeHistory;

    /// <summary>Type selectionne comme bool, liaison des radios de type.</summary>
    public bool IsCertificateSelected
    {
        get => SelectedType == DocumentType.MedicalCertificate;
        set
        {
            if (value)
            {
                SelectedType = DocumentType.MedicalCertificate;
            }
        }
    }

    /// <summary>Type selectionne comme bool, liaison des radios de type.</summary>
    public bool IsCareSheetSelected
    {
        get => SelectedType == DocumentType.CareSheet;
        set
        {
            if (value)
            {
                SelectedType = DocumentType.CareSheet;
            }
        }
    }

    /// <summary>
    /// Ouvre le dialogue pour le patient donne : reinitialise l'etat, charge les
    /// consultations du dossier, selectionne le point/la consultation du jour.
    /// </summary>
    public async Task OpenAsync(int patientId)
    {
        // Reset runs first. Clearing the selection resets the prefill cache and the hours, so
        // nothing carries over from the previous patient.
        Reset();
        _patientId = patientId;
        IsOpen = true;
        await LoadConsultationsAsync();
    }

    private bool IsCoveredByPreview => PrintPreview.IsOpen;

    /// <summary>L'apercu se demande hors chargement, saisie complete et sans erreur d'heures en cours.</summary>
    private bool CanPreview() => !IsBusy && !IsCoveredByPreview && ErrorKey != InconsistentHoursKey && TryBuildRequest(out _, out _, out _);

    [RelayCommand]
    private void Cancel()
    {
        // Un apercu ouvert (chargement pendant, ou document ouvert/imprime) bloque
        // toute fermeture du dialogue (ADR §14.7).
        if (IsCoveredByPreview)
        {
            return;
        }

        IsOpen = false;
        Reset();
    }

    [RelayCommand(CanExecute = nameof(CanPreview))]
    private async Task PreviewAsync()
    {
        if (!TryBuildRequest(out var type, out var sourceId, out var parameters))
        {
            return;
        }

        ErrorKey = null;
        var previewValidated = await PrintPreview.OpenForEmissionAsync(type, sourceId, parameters);
        if (!previewValidated)
        {
            // Validation conjointe des parametres (ADR-0081 Annexe B3.3) : le message
            // nomme les champs fautifs mais le dialogue reste ouvert pour correction.
            if (Array.IndexOf(ParameterErrorKeys, PrintPreview.ErrorKey) >= 0)
            {
                ErrorKey = PrintPreview.ErrorKey;
            }

            return;
        }

        // The dialog closes before DocumentEmitted fires, and the state is reset only after the
        // handlers have run.
        LogDocumentEmitted(type, _patientId);
        IsOpen = false;
        DocumentEmitted?.Invoke(this, type);
        Reset();
    }

    /// <summary>
    /// ErrorText is recomputed from the key, so a language change only needs to call this again.
    /// </summary>
    protected override void OnErrorKeyUpdated() =>
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);

    public void Receive(LanguageChangedMessage message) => OnErrorKeyUpdated();

    private async Task LoadConsultationsAsync()
    {
        try
        {
            IsBusy = true;
            _consultations = await _patients.GetConsultationsAsync(_patientId);
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
            _consultations = [];
        }
        finally
        {
            IsBusy = false;
        }

        BuildConsultationOptions();
        ApplyPeriodBounds();
        // Attestation par defaut (ADR-0081 Annexe B3) ; a defaut de consultation
        // exploitable, la fiche de soins reste utilisable sa propre case cochee.
        SelectedType = HasConsultations ? DocumentType.MedicalCertificate : DocumentType.CareSheet;
        // Needed even after the line above: when the type stays MedicalCertificate, as it is after
        // Reset, the change hook does not run, so nothing would re-validate.
        Validate();
    }

    private void BuildConsultationOptions()
    {
        Consultations.Clear();
        foreach (var consultation in _consultations
            .OrderByDescending(static c => c.Date)
            .ThenByDescending(static c => c.Id))
        {
            Consultations.Add(new DocumentConsultationOption(
                consultation.Id,
                consultation.Date,
                $"{PatientTextFormatter.FormatDate(consultation.Date)} — {consultation.PractitionerName}"));
        }

        HasConsultations = Consultations.Count > 0;
        // Prefers a consultation dated today. Otherwise it takes the first entry, which is the
        // most recent one given the descending sort, with the highest Id winning among equal
        // dates.
        SelectedConsultation = Consultations.FirstOrDefault(option => option.Date == _clock.Today)
            ?? Consultations.FirstOrDefault();
    }

    /// <summary>
    /// Bornes par defaut de la periode : toute l'histoire du patient, soit de la
    /// premiere a la derniere consultation.
    /// </summary>
    private void ApplyPeriodBounds()
    {
        if (_consultations.Count == 0)
        {
            FromDate = null;
            ToDate = null;
            return;
        }

        FromDate = _consultations.Min(static consultation => consultation.Date).ToDateTime(TimeOnly.MinValue);
        ToDate = _consultations.Max(static consultation => consultation.Date).ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// Pre-remplit les heures souhaitees depuis les horodatages reels de la consultation
    /// selectionnee pour l'attestation (ADR-0081 Annexe B3, point 3) via un apercu,
    /// jamais un enregistrement.
    /// </summary>
    private async Task PrefillHoursAsync()
    {
        var option = SelectedConsultation;
        if (option is null)
        {
            StartTimeText = string.Empty;
            EndTimeText = string.Empty;
            _prefilledConsultationId = 0;
            return;
        }
        // Hours are already filled for this consultation, so no second preview call is made. The
        // id is stored only after a certificate comes back, so a failed or empty answer is retried
        // on the next selection. Zero means "none".
        if (option.Id == _prefilledConsultationId)
        {
            return;
        }

        try
        {
            IsBusy = true;
            // CanPreview reads IsBusy, so the command is re-evaluated by hand while the prefill
            // call runs and again once it ends.
            PreviewCommand.NotifyCanExecuteChanged();
            var preview = await _documents.PreviewAsync(
                new DocumentPreviewRequest(DocumentType.MedicalCertificate, option.Id, _localization.CurrentLanguage, null), default);
            if (preview.Certificate is { } certificate)
            {
                _prefilledConsultationId = option.Id;
                StartTimeText = FormatTime(certificate.StartTime);
                EndTimeText = FormatTime(certificate.EndTime);
            }
        }
        catch (ApiException exception)
        {
            ErrorKey = exception.ErrorCode;
            LogApiCallFailed(exception.StatusCode, exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
            PreviewCommand.NotifyCanExecuteChanged();
        }
    }

    private void Validate()
    {
        // L'heure de fin strictement posterieure a l'heure de debut (ADR-0081 Annexe B3),
        // signalee a la saisie pour ne pas attendre l'appel de l'apercu ; l'erreur est
        // retiree des qu'elle est corrigee ou que les heures disparaissent.
        if (SelectedType == DocumentType.MedicalCertificate
            && TryParseTime(StartTimeText, out var startTime)
            && TryParseTime(EndTimeText, out var endTime)
            && endTime <= startTime)
        {
            ErrorKey = InconsistentHoursKey;
        }
        else if (Array.IndexOf(ParameterErrorKeys, ErrorKey) >= 0)
        {
            ErrorKey = null;
        }

        PreviewCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Constitue la demande a partir de la saisie en cours ; <c>false</c> lorsque
    /// les champs requis ne permettent pas l'apercu.
    /// </summary>
    private bool TryBuildRequest(
        out DocumentType type,
        out int sourceId,
        out DocumentParametersDto? parameters)
    {
        type = SelectedType;
        sourceId = 0;
        parameters = null;

        if (type == DocumentType.MedicalCertificate)
        {
            if (SelectedConsultation is not { } option
                || !TryParseTime(StartTimeText, out var startTime)
                || !TryParseTime(EndTimeText, out var endTime))
            {
                return false;
            }

            // A certificate targets the consultation id, while a care sheet targets the patient
            // id.
            sourceId = option.Id;
            parameters = new DocumentParametersDto(startTime, endTime, null, null);
            return true;
        }

        // Fiche de soins : sur le patient, periode bornee uniquement si des bornes
        // valides sont exposees. « Toute l'histoire du patient » cochee : aucune
        // periode, toutes les consultations de l'histoire (ADR §14.3, D12).
        sourceId = _patientId;
        if (IsWholeHistory)
        {
            // Whole history sends no parameters at all, so both dates are ignored even if they are
            // set.
            return true;
        }

        if (FromDate is not { } from || ToDate is not { } to)
        {
            return false;
        }

        parameters = new DocumentParametersDto(null, null, DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
        return true;
    }

    private void Reset()
    {
        _consultations = [];
        _prefilledConsultationId = 0;
        Consultations.Clear();
        SelectedConsultation = null;
        SelectedType = DocumentType.MedicalCertificate;
        HasConsultations = false;
        StartTimeText = string.Empty;
        EndTimeText = string.Empty;
        IsWholeHistory = true;
        FromDate = null;
        ToDate = null;
        ErrorKey = null;
    }

    partial void OnSelectedTypeChanged(DocumentType value)
    {
        OnPropertyChanged(nameof(IsCertificateSelected));
        OnPropertyChanged(nameof(IsCareSheetSelected));
        Validate();
    }

    /// <summary>
    /// The returned task is not awaited, so the setter returns before the hours arrive. API errors
    /// are caught inside PrefillHoursAsync.
    /// </summary>
    partial void OnSelectedConsultationChanged(DocumentConsultationOption? value) => _ = PrefillHoursAsync();

    partial void OnStartTimeTextChanged(string value) => Validate();

    partial void OnEndTimeTextChanged(string value) => Validate();

    partial void OnIsWholeHistoryChanged(bool value) => Validate();

    partial void OnFromDateChanged(DateTime? value) => Validate();

    partial void OnToDateChanged(DateTime? value) => Validate();

    private static bool TryParseTime(string? text, out TimeOnly value) =>
        TimeOnly.TryParseExact(text?.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    private static string FormatTime(TimeOnly value) => value.ToString(TimeFormats[0], CultureInfo.InvariantCulture);

    [LoggerMessage(EventId = 5321, Level = LogLevel.Information,
        Message = "Document {DocumentType} emis depuis la fiche du dossier {PatientId}.")]
    private partial void LogDocumentEmitted(DocumentType documentType, int patientId);

    [LoggerMessage(EventId = 5322, Level = LogLevel.Warning,
        Message = "Appel API du dialogue d'emission en echec : HTTP {StatusCode}, code {ErrorCode}.")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
