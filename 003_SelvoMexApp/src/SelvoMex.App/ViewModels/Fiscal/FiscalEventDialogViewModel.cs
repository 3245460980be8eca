/*
 * Holds the state of a dialog for entering a manual fiscal deadline. OpenForCreate resets the
 * fields and opens the dialog. SaveAsync checks the lead-days text, then sends a create request
 * through the fiscal API client. The Saved event fires only after that request succeeds.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Fiscal;

using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>Capture locale d'une échéance ou obligation fiscale manuelle.</summary>
public sealed partial class FiscalEventDialogViewModel : ViewModelBase
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly IClock _clock;
    private readonly ILogger<FiscalEventDialogViewModel> _logger;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private DateOnly? dueDate;

    [ObservableProperty]
    private string leadDaysText = "7";

    [ObservableProperty]
    private string errorText = string.Empty;

    /// <summary>Initialise le dialogue fiscal.</summary>
    public FiscalEventDialogViewModel(
        IFiscalApiClient fiscal,
        LocalizationService localization,
        IClock clock,
        ILogger<FiscalEventDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _fiscal = fiscal;
        _localization = localization;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Notifie la vue parente après création serveur réussie.</summary>
    public event EventHandler? Saved;

    /// <summary>Ouvre une saisie dans l'année choisie.</summary>
    public void OpenForCreate(int year)
    {
        Title = string.Empty;
        DateOnly today = _clock.Today;
        // In the current year the due date starts at today. In any other year it starts on 1
        // January of the chosen year.
        DueDate = year == today.Year ? today : new DateOnly(year, 1, 1);
        LeadDaysText = "7";
        ErrorText = string.Empty;
        IsOpen = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Blank or non-numeric lead days stop the save with a localized error before any request.
        // A leading sign is accepted, so negative values pass through.
        if (!int.TryParse(LeadDaysText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int leadDays))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M12_03");
            return;
        }

        ErrorText = string.Empty;
        // IsBusy is reset in finally, so a failed request cannot leave the dialog stuck busy.
        IsBusy = true;
        try
        {
            // Title and DueDate are sent without local checks, and DueDate may be null.
            await _fiscal.CreateEventAsync(new CreateFiscalEventRequest(Title, DueDate, leadDays));
            IsOpen = false;
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here: the dialog stays open showing the error and the
            // error code is logged. Other exceptions leave the command.
            ErrorText = _localization.Describe(ex);
            LogSaveRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    /// <summary>
    /// Logging method generated from this attribute, written at Warning level with a fixed event
    /// id.
    /// </summary>
    [LoggerMessage(
        EventId = 6526,
        Level = LogLevel.Warning,
        Message = "Création d'échéance fiscale refusée ({ErrorCode})")]
    private partial void LogSaveRefused(string errorCode);
}
