/*
 * Drives a patient form dialog that either creates a patient or edits an existing one through the
 * patients API, checking the input locally before any call. Open and OpenForEdit clear every
 * field, set the mode, tell the navigation service that editing has begun, and load the wilaya
 * list once; OpenForEdit then fetches the patient and copies it into the bound properties.
 * Submitting builds a create or update request from the trimmed fields, sends a
 * PatientCreatedMessage on success and closes the dialog. A duplicate error code from the server
 * instead shows a warning, and confirming it resends the creation with a confirmation flag. Age
 * and birth date exclude each other, and a language change re-translates the options and texts
 * while keeping the current selections.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.Services.Navigation;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Patients;

/// <summary>
/// Fiche patient : formulaire de saisie (creation ou modification) relie a l'API ;
/// bouton « Ajouter et ouvrir dossier » ; avertissement de doublon.
/// </summary>
public partial class PatientDialogViewModel : ViewModelBase,
    IRecipient<LanguageChangedMessage>
{
    /// <summary>
    /// Error keys returned by ValidateLocally and stored in ErrorKey; DuplicateWarningKey is also
    /// compared with the server's error code to recognise a likely duplicate.
    /// </summary>
    private const string LastNameRequiredKey = "ERR_M01_01";
    private const string FirstNameRequiredKey = "ERR_M01_02";
    private const string PhoneRequiredKey = "ERR_M01_03";
    private const string PhoneInvalidKey = "ERR_M01_04";
    private const string BirthDateInFutureKey = "ERR_M01_06";
    private const string AgeOutOfRangeKey = "ERR_M01_07";
    private const string DuplicateWarningKey = "ERR_M01_13";

    /// <summary>
    /// Localization keys for the title and submit button, chosen by IsCreateMode in
    /// UpdateModeTexts.
    /// </summary>
    private const string NewTitleKey = "Patients_New_Title";
    private const string EditTitleKey = "Patients_Edit_Title";
    private const string CreateSubmitKey = "Patients_New_Submit";
    private const string UpdateSubmitKey = "Common_Save";
    private const string MaleLabelKey = "Gender_Male";
    private const string FemaleLabelKey = "Gender_Female";

    // Numero de telephone : 8 a 10 chiffres.
    private const int MinPhoneDigits = 8;
    private const int MaxPhoneDigits = 10;

    // Age accepte : 0 a 120 ans.
    private const int MinAgeYears = 0;
    private const int MaxAgeYears = 120;

    /// <summary>Separateur entre le code de wilaya et son nom dans le libelle affiche.</summary>
    private const string WilayaLabelSeparator = " — ";

    /// <summary>
    /// Fixed list copied into BloodTypes; SelectedBloodType holds one of these strings or null.
    /// </summary>
    private static readonly string[] BloodTypeValues =
    [
        "A+", "A-", "B+", "B-", "AB+", "AB-", "O+", "O-"
    ];

    private readonly IPatientsApiClient _patients;
    private readonly IPatientNavigationService _navigation;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly IMessenger _messenger;
    private readonly ILogger<PatientDialogViewModel> _logger;

    /// <summary>
    /// Set while code writes AgeText or BirthDate, so the change handler of the other field does
    /// not clear it in return; ApplyPatient also sets it so that loading both values cannot make
    /// them erase each other.
    /// </summary>
    private bool _isSynchronizingAge;
    /// <summary>
    /// Set only by the two confirm-duplicate commands and sent as ConfirmDuplicate in the create
    /// request; Reset and any edit of name, phone, age or birth date clear it, so a changed form
    /// must be confirmed again.
    /// </summary>
    private bool _confirmDuplicate;
    /// <summary>
    /// Patient loaded for editing; UpdateAsync needs it for the id and for fields the form does not
    /// show, and it does nothing while this is null.
    /// </summary>
    private PatientDetailDto? _editedPatient;
    /// <summary>
    /// Raw wilaya list kept so the options can be rebuilt in another language; while it is empty it
    /// counts as not loaded, so LoadWilayasAsync tries again.
    /// </summary>
    private IReadOnlyList<WilayaDto> _wilayaReferential = [];

    [ObservableProperty]
    private bool isOpen;

    /// <summary>
    /// Gates AddAndOpenFileCommand and, through OnIsCreateModeChanged, switches the title and
    /// submit texts.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddAndOpenFileCommand))]
    private bool isCreateMode = true;

    [ObservableProperty]
    private string titleText = string.Empty;

    [ObservableProperty]
    private string submitText = string.Empty;

    [ObservableProperty]
    private string lastName = string.Empty;

    [ObservableProperty]
    private string firstName = string.Empty;

    [ObservableProperty]
    private string phone = string.Empty;

    [ObservableProperty]
    private GenderOption? selectedGender;

    [ObservableProperty]
    private string ageText = string.Empty;

    [ObservableProperty]
    private DateTime? birthDate;

    [ObservableProperty]
    private WilayaOption? selectedWilaya;

    [ObservableProperty]
    private string? selectedBloodType;

    [ObservableProperty]
    private string nationalId = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private string? errorText;

    [ObservableProperty]
    private bool isDuplicateWarningVisible;

    [ObservableProperty]
    private string duplicateWarningText = string.Empty;

    public PatientDialogViewModel(
        IPatientsApiClient patients,
        IPatientNavigationService navigation,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger,
        ILogger<PatientDialogViewModel> logger)
    {
        _patients = patients;
        _navigation = navigation;
        _localization = localization;
        _clock = clock;
        _messenger = messenger;
        _logger = logger;

        // The collections must exist before BuildGenderOptions fills Genders and UpdateModeTexts
        // writes the texts for the default create mode.
        BloodTypes = new ObservableCollection<string>(BloodTypeValues);
        Genders = [];
        Wilayas = [];
        BuildGenderOptions();
        UpdateModeTexts();

        // The handler is a static lambda that forwards to Receive, so it captures nothing beyond
        // the recipient it is given.
        _messenger.Register<PatientDialogViewModel, LanguageChangedMessage>(
            this, static (recipient, message) => recipient.Receive(message));
    }

    public ObservableCollection<string> BloodTypes { get; }

    public ObservableCollection<GenderOption> Genders { get; }

    public ObservableCollection<WilayaOption> Wilayas { get; }

    protected override void OnErrorKeyUpdated()
    {
        // Re-resolves the text whenever ErrorKey changes; Receive also calls it so that an error
        // already shown is translated into the new language.
        ErrorText = ErrorKey is null ? null : _localization.GetErrorMessage(ErrorKey);
    }

    public void Receive(LanguageChangedMessage message)
    {
        // Rebuilding creates new option objects but reselects the current gender by value and the
        // current wilaya by id.
        BuildGenderOptions();
        BuildWilayaOptions();
        UpdateModeTexts();
        OnErrorKeyUpdated();
        // The warning is re-translated only while it is shown; a hidden warning keeps its empty
        // text.
        if (IsDuplicateWarningVisible)
        {
            DuplicateWarningText = _localization.GetErrorMessage(DuplicateWarningKey);
        }
    }

    /// <summary>Ouvre la fiche en creation (reinitialise tous les champs).</summary>
    public void Open()
    {
        // Reset runs before the mode is set, so no value from an earlier patient or failed attempt
        // is carried into the new form.
        Reset();
        IsCreateMode = true;
        IsOpen = true;
        _navigation.BeginEdit();
        // Execute starts the async load without waiting for it; when the list is already cached it
        // returns at once.
        LoadWilayasCommand.Execute(null);
    }

    /// <summary>Ouvre la fiche d'un patient existant en modification.</summary>
    public void OpenForEdit(int patientId) => OpenForEditCommand.Execute(patientId);

    [RelayCommand]
    private void Cancel() => Close();

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // The same submit command serves both modes; in create mode it saves without opening the
        // patient file.
        if (IsCreateMode)
        {
            await CreateAsync(openFile: false);
            return;
        }

        await UpdateAsync();
    }

    /// <summary>
    /// Available only in create mode; edit mode has no equivalent path.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsCreateMode))]
    private async Task AddAndOpenFileAsync() => await CreateAsync(openFile: true);

    [RelayCommand]
    private async Task ConfirmDuplicateAsync()
    {
        // The flag stays set after a failed confirmed creation until Reset or an edit of the form
        // clears it.
        _confirmDuplicate = true;
        await CreateAsync(openFile: false);
    }

    [RelayCommand]
    private async Task ConfirmDuplicateAndOpenFileAsync()
    {
        _confirmDuplicate = true;
        await CreateAsync(openFile: true);
    }

    [RelayCommand]
    private async Task LoadWilayasAsync()
    {
        // The list is cached after the first load that returns items; a failed or empty load
        // leaves it empty, so the next Open tries again.
        if (_wilayaReferential.Count > 0)
        {
            return;
        }

        try
        {
            _wilayaReferential = await _patients.GetWilayasAsync();
            BuildWilayaOptions();
        }
        catch (ApiException ex)
        {
            // The failure is only logged: the form stays usable with an empty wilaya list, and no
            // error text is shown.
            LogWilayaReferentialUnavailable(ex.StatusCode, ex.ErrorCode);
        }
    }

    [RelayCommand]
    private async Task OpenForEditAsync(int patientId)
    {
        // Reset also clears _editedPatient, so a submit made before the fetch completes returns
        // from UpdateAsync without doing anything.
        Reset();
        IsCreateMode = false;
        IsOpen = true;
        _navigation.BeginEdit();

        // Awaited before the patient fetch so that Wilayas is filled and FindWilaya in
        // ApplyPatient can select the patient's wilaya.
        await LoadWilayasAsync();
        try
        {
            IsBusy = true;
            ErrorKey = null;
            var patient = await _patients.GetSummaryAsync(patientId);
            ApplyPatient(patient);
        }
        catch (ApiException ex)
        {
            // On failure the fields stay empty and _editedPatient stays null, so Submit does
            // nothing until another load succeeds.
            ErrorKey = ex.ErrorCode;
            LogApiCallFailed(ex.StatusCode, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CreateAsync(bool openFile)
    {
        // ValidateLocally returns the first failing key, and in that case no API call is made.
        var validationKey = ValidateLocally();
        if (validationKey is not null)
        {
            ErrorKey = validationKey;
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;

            var patient = await _patients.CreateAsync(BuildCreateRequest());
            LogPatientCreated(patient.Id);
            // Recipients learn the new id and whether the file is to be opened; the message is
            // sent before the dialog closes.
            _messenger.Send(new PatientCreatedMessage(patient.Id, openFile));
            // The dialog is closed before the file-opening steps, and the doctor-station call is
            // awaited before the patient is shown.
            Close();
            if (openFile)
            {
                // Ouvre le dossier sur le poste medecin puis affiche la fiche.
                await _patients.OpenOnDoctorAsync(patient.Id);
                _navigation.ShowPatient(patient.Id);
            }
        }
        catch (ApiException ex) when (string.Equals(ex.ErrorCode, DuplicateWarningKey, StringComparison.Ordinal))
        {
            // Doublon probable : l'utilisateur peut confirmer la creation.
            IsDuplicateWarningVisible = true;
            // The exception filter sends only the duplicate code here; ErrorKey stays null, so
            // only the warning is shown, not a general error.
            DuplicateWarningText = _localization.GetErrorMessage(DuplicateWarningKey);
            LogDuplicateDetected();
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

    private async Task UpdateAsync()
    {
        // Null outside edit mode or after a failed load; submit then returns without a message.
        var original = _editedPatient;
        if (original is null)
        {
            return;
        }

        var validationKey = ValidateLocally();
        if (validationKey is not null)
        {
            ErrorKey = validationKey;
            return;
        }

        try
        {
            IsBusy = true;
            ErrorKey = null;

            var patient = await _patients.UpdateAsync(original.Id, BuildUpdateRequest(original));
            LogPatientUpdated(patient.Id);
            // A successful update is announced with the same message type, with OpenFile always
            // false.
            _messenger.Send(new PatientCreatedMessage(patient.Id, OpenFile: false));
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

    /// <summary>
    /// Optional text becomes null when blank and is trimmed otherwise; an age text that does not
    /// parse (an empty one, for example) is sent as null, and the birth date keeps only its date
    /// part.
    /// </summary>
    private CreatePatientRequest BuildCreateRequest() => new(
        LastName: LastName.Trim(),
        FirstName: FirstName.Trim(),
        Phone: Phone.Trim(),
        Gender: SelectedGender?.Value,
        AgeYears: TryParseAge(out var age) ? age : null,
        BirthDate: BirthDate is { } birthDate ? DateOnly.FromDateTime(birthDate) : null,
        WilayaId: SelectedWilaya?.Id,
        BloodType: string.IsNullOrWhiteSpace(SelectedBloodType) ? null : SelectedBloodType,
        NationalId: string.IsNullOrWhiteSpace(NationalId) ? null : NationalId.Trim(),
        Notes: string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
        ConfirmDuplicate: _confirmDuplicate);

    /// <summary>
    /// PractitionerId, Phone2, Email and Address come from the loaded record, so saving the form
    /// does not erase fields it cannot edit.
    /// </summary>
    private UpdatePatientRequest BuildUpdateRequest(PatientDetailDto original) => new(
        LastName: LastName.Trim(),
        FirstName: FirstName.Trim(),
        Phone: Phone.Trim(),
        Gender: SelectedGender?.Value,
        AgeYears: TryParseAge(out var age) ? age : null,
        BirthDate: BirthDate is { } birthDate ? DateOnly.FromDateTime(birthDate) : null,
        WilayaId: SelectedWilaya?.Id,
        PractitionerId: original.PractitionerId,
        BloodType: string.IsNullOrWhiteSpace(SelectedBloodType) ? null : SelectedBloodType,
        NationalId: string.IsNullOrWhiteSpace(NationalId) ? null : NationalId.Trim(),
        Phone2: original.Phone2,                      // conserve l'existant : champ non expose a la saisie
        Email: original.Email,
        Address: original.Address,
        Notes: string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());

    private void ApplyPatient(PatientDetailDto patient)
    {
        _editedPatient = patient;
        // With the guard on, writing BirthDate and AgeText below does not trigger their mutual
        // clearing.
        _isSynchronizingAge = true;

        LastName = patient.LastName;
        FirstName = patient.FirstName;
        Phone = patient.Phone;

        // Matched against the current Genders list; an unknown or missing gender leaves no
        // selection.
        SelectedGender = Genders.FirstOrDefault(option => option.Value == patient.Gender);

        // Date de naissance confirmee : alimente DatePicker, AgeText reste vide. Date
        // seulement estimee (IsBirthDateEstimated) : la date reste vide et l'age connu
        // est affiche dans AgeText.
        if (patient.BirthDate is { } birthDate && !patient.IsBirthDateEstimated)
        {
            // The DateOnly becomes a DateTime at midnight, which is what the date picker binds to.
            BirthDate = birthDate.ToDateTime(TimeOnly.MinValue);
            AgeText = string.Empty;
        }
        else
        {
            BirthDate = null;
            AgeText = patient.AgeYears?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        }

        // This only finds a match once Wilayas is filled; otherwise no wilaya is selected.
        SelectedWilaya = FindWilaya(patient.WilayaId);
        SelectedBloodType = patient.BloodType;
        NationalId = patient.NationalId ?? string.Empty;
        Notes = patient.Notes ?? string.Empty;

        _isSynchronizingAge = false;
        // Leaves a freshly loaded record with no visible duplicate warning and no pending
        // confirmation.
        ClearDuplicateWarning();
    }

    private string? ValidateLocally()
    {
        // The checks run in a fixed order and only the first failure is reported; for example, an
        // empty last name together with a bad phone gives LastNameRequiredKey.
        if (string.IsNullOrWhiteSpace(LastName))
        {
            return LastNameRequiredKey;
        }

        if (string.IsNullOrWhiteSpace(FirstName))
        {
            return FirstNameRequiredKey;
        }

        var phone = Phone.Trim();
        if (phone.Length == 0)
        {
            return PhoneRequiredKey;
        }

        if (!IsValidPhone(phone))
        {
            return PhoneInvalidKey;
        }

        // Only the date part is compared with the clock's today, so a birth date of today is
        // accepted.
        if (BirthDate is { } birthDate && DateOnly.FromDateTime(birthDate) > _clock.Today)
        {
            return BirthDateInFutureKey;
        }

        // An empty age is allowed; text such as "12a", which does not parse, or a value such as
        // 121 gives AgeOutOfRangeKey.
        if (AgeText.Trim().Length > 0
            && (!TryParseAge(out var age) || age is < MinAgeYears or > MaxAgeYears))
        {
            return AgeOutOfRangeKey;
        }

        return null;
    }

    /// <summary>
    /// Only digits and whitespace are allowed: "0555 12 34 56" has 10 digits and passes,
    /// "0555-123456" fails on the dash, and "1234567" fails with only 7 digits. char.IsDigit also
    /// counts Unicode decimal digits from other scripts.
    /// </summary>
    private static bool IsValidPhone(string phone)
    {
        var digitCount = 0;
        foreach (var c in phone)
        {
            if (char.IsDigit(c))
            {
                digitCount++;
            }
            else if (!char.IsWhiteSpace(c))
            {
                return false;
            }
        }

        return digitCount is >= MinPhoneDigits and <= MaxPhoneDigits;
    }

    /// <summary>
    /// Uses the current culture with NumberStyles.Integer, which accepts surrounding whitespace and
    /// a sign, so "-3" parses and then fails the range check.
    /// </summary>
    private bool TryParseAge(out int age) =>
        int.TryParse(AgeText.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out age);

    private void BuildGenderOptions()
    {
        // The selected value is saved first because the new option objects replace the old ones.
        var selected = SelectedGender?.Value;
        Genders.Clear();
        Genders.Add(new GenderOption(Gender.Male, _localization.GetEnumLabel(MaleLabelKey)));
        Genders.Add(new GenderOption(Gender.Female, _localization.GetEnumLabel(FemaleLabelKey)));

        if (selected is { } value)
        {
            SelectedGender = Genders.FirstOrDefault(option => option.Value == value);
        }
    }

    private void BuildWilayaOptions()
    {
        var selectedId = SelectedWilaya?.Id;
        Wilayas.Clear();

        foreach (var wilaya in _wilayaReferential)
        {
            // The Arabic name is used when the language is Ar and the French name otherwise; the
            // label shows the code, the separator, then the name.
            var name = _localization.CurrentLanguage == Language.Ar ? wilaya.NameAr : wilaya.NameFr;
            Wilayas.Add(new WilayaOption(wilaya.Id, name, $"{wilaya.Code}{WilayaLabelSeparator}{name}"));
        }

        // The previous selection is restored by id; if the id is no longer in the list, nothing is
        // selected.
        SelectedWilaya = FindWilaya(selectedId);
    }

    private WilayaOption? FindWilaya(int? wilayaId) =>
        wilayaId is { } id ? Wilayas.FirstOrDefault(option => option.Id == id) : null;

    private void UpdateModeTexts()
    {
        TitleText = _localization.GetString(IsCreateMode ? NewTitleKey : EditTitleKey);
        SubmitText = _localization.GetString(IsCreateMode ? CreateSubmitKey : UpdateSubmitKey);
    }

    private void ClearDuplicateWarning()
    {
        _confirmDuplicate = false;
        IsDuplicateWarningVisible = false;
        DuplicateWarningText = string.Empty;
    }

    private void Close()
    {
        // Closing twice has no effect, so EndEdit runs only once for each BeginEdit made when the
        // dialog opens.
        if (!IsOpen)
        {
            return;
        }

        IsOpen = false;
        _navigation.EndEdit();
    }

    private void Reset()
    {
        LastName = string.Empty;
        FirstName = string.Empty;
        Phone = string.Empty;
        AgeText = string.Empty;
        BirthDate = null;
        SelectedWilaya = null;
        SelectedBloodType = null;
        NationalId = string.Empty;
        Notes = string.Empty;
        SelectedGender = null;
        ErrorKey = null;
        _editedPatient = null;
        ClearDuplicateWarning();
    }

    partial void OnIsCreateModeChanged(bool value) => UpdateModeTexts();

    /// <summary>
    /// Any change to the fields the duplicate check uses removes the warning and the confirmation.
    /// </summary>
    partial void OnLastNameChanged(string value) => ClearDuplicateWarning();

    partial void OnFirstNameChanged(string value) => ClearDuplicateWarning();

    partial void OnPhoneChanged(string value) => ClearDuplicateWarning();

    /// <summary>
    /// Typing an age clears the birth date; an empty value is ignored, so the BirthDate handler
    /// emptying AgeText does not loop back.
    /// </summary>
    partial void OnAgeTextChanged(string value)
    {
        if (_isSynchronizingAge || value.Length == 0)
        {
            return;
        }

        _isSynchronizingAge = true;
        BirthDate = null;
        _isSynchronizingAge = false;
        ClearDuplicateWarning();
    }

    /// <summary>
    /// Choosing a date clears the age; clearing the date (null) leaves the age untouched.
    /// </summary>
    partial void OnBirthDateChanged(DateTime? value)
    {
        if (_isSynchronizingAge || value is null)
        {
            return;
        }

        _isSynchronizingAge = true;
        AgeText = string.Empty;
        _isSynchronizingAge = false;
        ClearDuplicateWarning();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier patient {PatientId} cree (RG-M01-001)")]
    private partial void LogPatientCreated(int patientId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dossier patient {PatientId} modifie")]
    private partial void LogPatientUpdated(int patientId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Doublon probable signale a la creation (ERR-M01-13)")]
    private partial void LogDuplicateDetected();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Referentiel des wilayas indisponible ({StatusCode}, {ErrorCode})")]
    private partial void LogWilayaReferentialUnavailable(int statusCode, string errorCode);

    /// <summary>
    /// Shared by failures of the patient load, creation and update.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Enregistrement de dossier en echec ({StatusCode}, {ErrorCode})")]
    private partial void LogApiCallFailed(int statusCode, string errorCode);
}
