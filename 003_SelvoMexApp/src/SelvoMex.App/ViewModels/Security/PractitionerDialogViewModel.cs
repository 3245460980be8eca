/*
 * Backs a modal form that creates or edits a practitioner. OpenForCreate and OpenForEdit reset
 * every field, set _practitionerId and show the form, so one of them must run before SaveAsync.
 * SaveAsync checks the full name and builds a request from trimmed values. It then calls update
 * when an id is held, otherwise create. Only on success does it close the form and raise Saved; an
 * ApiException leaves the form open with a localized message and logs a warning.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Security;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Security;

/// <summary>
/// Dialog de creation / modification d'un praticien (M16.US_055.05) : nom, specialite,
/// couleur distinctive, actif. Ouverture via <see cref="OpenForCreate"/> /
/// <see cref="OpenForEdit"/>, sauvegarde notifiee via <see cref="Saved"/> qui rafraichit la
/// grille des utilisateurs.
/// </summary>
public sealed partial class PractitionerDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Colour given to new practitioners; OpenForCreate restores it on every opening.
    /// </summary>
    private const string DefaultColor = "#0D9488";

    private readonly IUsersApiClient _users;
    private readonly LocalizationService _localization;
    private readonly ILogger<PractitionerDialogViewModel> _logger;
    /// <summary>
    /// Null means create mode; SaveAsync reads it to choose between create and update.
    /// </summary>
    private int? _practitionerId;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string fullName = string.Empty;

    [ObservableProperty]
    private string specialty = string.Empty;

    [ObservableProperty]
    private string colorHex = DefaultColor;

    [ObservableProperty]
    private bool isActive = true;

    [ObservableProperty]
    private bool canDeactivate = true;

    [ObservableProperty]
    private string errorText = string.Empty;

    public PractitionerDialogViewModel(
        IUsersApiClient users,
        LocalizationService localization,
        ILogger<PractitionerDialogViewModel> logger)
    {
        _users = users;
        _localization = localization;
        _logger = logger;
    }

    /// <summary>Leve apres une sauvegarde reussie.</summary>
    public event EventHandler? Saved;

    public void OpenForCreate()
    {
        _practitionerId = null;
        Title = _localization.GetString("Users_NewPractitioner");
        FullName = string.Empty;
        Specialty = string.Empty;
        ColorHex = DefaultColor;
        IsActive = true;
        CanDeactivate = true;
        ErrorText = string.Empty;
        IsOpen = true;
    }

    public void OpenForEdit(PractitionerListItemDto practitioner)
    {
        ArgumentNullException.ThrowIfNull(practitioner);
        _practitionerId = practitioner.Id;
        Title = practitioner.FullName;
        FullName = practitioner.FullName;
        Specialty = practitioner.Specialty ?? string.Empty;
        ColorHex = practitioner.ColorHex;
        IsActive = practitioner.IsActive;
        // Deactivation is allowed only when no user is linked, e.g. a LinkedUserCount of 2 gives
        // false.
        CanDeactivate = practitioner.LinkedUserCount == 0;
        ErrorText = string.Empty;
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorText = string.Empty;

        // A blank or whitespace-only name stops here, before IsBusy is set or any API call is
        // made.
        if (string.IsNullOrWhiteSpace(FullName))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M16_13");
            return;
        }

        IsBusy = true;
        try
        {
            // A blank specialty is sent as null rather than an empty string, so "  " becomes null.
            var request = new SavePractitionerRequest(
                FullName.Trim(),
                string.IsNullOrWhiteSpace(Specialty) ? null : Specialty.Trim(),
                ColorHex.Trim(),
                IsActive);

            if (_practitionerId is { } id)
            {
                // ConfigureAwait(true) resumes on the captured synchronization context, where the
                // property updates after the await then run.
                await _users.UpdatePractitionerAsync(id, request).ConfigureAwait(true);
            }
            else
            {
                await _users.CreatePractitionerAsync(request).ConfigureAwait(true);
            }

            // This point is reached only if the API call returned, so a failed save keeps the form
            // open.
            IsOpen = false;
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException exception)
        {
            // Only ApiException is handled here; any other exception leaves the command uncaught.
            ErrorText = _localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            // Runs on both success and failure, so the busy flag never stays set.
            IsBusy = false;
        }
    }

    [LoggerMessage(
        EventId = 6665,
        Level = LogLevel.Warning,
        Message = "Fiche praticien refusee : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
