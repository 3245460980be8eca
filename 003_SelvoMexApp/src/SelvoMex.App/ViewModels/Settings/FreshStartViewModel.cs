/*
 * Shows the counts that a tenant reset would affect and runs that reset through the system API. On
 * navigation it loads a preview, which may be null if the call fails. The dialog then requires the
 * exact confirmation phrase and a non-empty password before the command can run. The derived
 * properties CanExecute, IsAvailable and CountsText are plain getters, so Notify raises their
 * change events and refreshes the command's enabled state whenever an input or the preview
 * changes.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.SystemApi;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>
/// Remise a zero du tenant (ECR-M18-01, cf. F-M18-03). Compteurs avant geste, saisie de la phrase de
/// confirmation exacte, ressaisie du mot de passe (r5). Reservee a l'administrateur.
/// </summary>
public sealed partial class FreshStartViewModel : ViewModelBase
{
    private readonly ISystemApiClient _system;
    private readonly ISessionService _session;
    private readonly LocalizationService _localization;

    /// <summary>
    /// Null before the first load and after a failed load; IsAvailable and CountsText then fall
    /// back to false and an empty string.
    /// </summary>
    [ObservableProperty] private FreshStartPreview? _preview;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _successMessage;
    [ObservableProperty] private bool _isDialogOpen;

    public FreshStartViewModel(ISystemApiClient system, ISessionService session, LocalizationService localization)
    {
        _system = system;
        _session = session;
        _localization = localization;
    }

    /// <summary>
    /// Matched ordinally against the trimmed input, so case and inner spacing must be identical.
    /// </summary>
    public static string ConfirmationWord => "NOUVEAU DEPART";

    public bool IsAvailable => Preview?.Available == true && IsAdmin;

    public bool IsAdmin => _session.CurrentUser?.Role == UserRole.Admin;

    [ObservableProperty]
    private string _confirmation = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    /// <summary>
    /// With Confirmation "  NOUVEAU DEPART " and Password "x" while not busy this yields true; a
    /// lowercase phrase or an empty password yields false.
    /// </summary>
    public bool CanExecute => !IsBusy
        && string.Equals(Confirmation?.Trim(), ConfirmationWord, StringComparison.Ordinal)
        && !string.IsNullOrEmpty(Password);

    public string CountsText
    {
        get
        {
            var p = Preview;
            if (p is null)
            {
                return string.Empty;
            }
            // The localized format must take three arguments in this order: patients,
            // appointments, demo accounts.
            return string.Format(CultureInfo.CurrentCulture, _localization.GetString("FreshStart_Counts"),
                p.Patients, p.Appointments, p.DemoAccounts);
        }
    }

    public override async Task OnNavigatedToAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters after
            // the await raise their change events there.
            Preview = await _system.GetFreshStartPreviewAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (ApiException)
        {
            Preview = null;
        }
        catch (System.Net.Http.HttpRequestException)
        {
            Preview = null;
        }
        // Runs on success and on failure so the bound derived values match the new preview.
        Notify();
    }

    [RelayCommand]
    private void OpenDialog()
    {
        // Clears the previous attempt's input and messages each time the dialog opens.
        Confirmation = string.Empty;
        Password = string.Empty;
        ErrorMessage = null;
        SuccessMessage = null;
        IsDialogOpen = true;
    }

    [RelayCommand]
    private void CloseDialog() => IsDialogOpen = false;

    [RelayCommand(CanExecute = nameof(CanExecute))]
    private async Task ExecuteAsync()
    {
        if (!CanExecute)
        {
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        SuccessMessage = null;
        // Raising Notify after IsBusy is set disables the command while the request is in flight.
        Notify();
        try
        {
            // The server's response replaces the preview, so the counts shown afterwards are the
            // post-reset values.
            Preview = await _system.ExecuteFreshStartAsync(
                new FreshStartRequest(Confirmation.Trim(), Password), CancellationToken.None).ConfigureAwait(true);
            SuccessMessage = _localization.GetString("FreshStart_Done");
            IsDialogOpen = false;
        }
        catch (ApiException ex)
        {
            ErrorMessage = _localization.Describe(ex);
        }
        catch (System.Net.Http.HttpRequestException)
        {
            ErrorMessage = _localization.GetErrorMessage("ERR_M18_11");
        }
        finally
        {
            // The password is wiped whether the call succeeds or fails; the dialog stays open on
            // failure, so the user must type it again.
            Password = string.Empty;
            IsBusy = false;
            Notify();
        }
    }

    private void Notify()
    {
        OnPropertyChanged(nameof(CanExecute));
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(CountsText));
        ExecuteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Toolkit-generated change hooks keep CanExecute and the command state in sync while the user
    /// types.
    /// </summary>
    partial void OnConfirmationChanged(string value) => Notify();
    partial void OnPasswordChanged(string value) => Notify();
}
