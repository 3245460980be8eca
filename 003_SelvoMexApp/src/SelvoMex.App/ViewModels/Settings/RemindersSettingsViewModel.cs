/*
 * Loads and saves the default reminder lead time in days. The value is edited as text and checked
 * locally against an inclusive 0–60 range before it is sent to the settings API. Loading and
 * saving both clear earlier messages and set IsBusy while the call runs. On an ApiException, each
 * shows a localized description and logs the error code. A successful save rewrites the field from
 * the value the server returns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Settings;

public sealed partial class RemindersSettingsViewModel(
    ISettingsApiClient settings,
    LocalizationService localization,
    ISessionService session,
    ILogger<RemindersSettingsViewModel> logger) : ViewModelBase
{
    /// <summary>
    /// These are inclusive bounds checked in SaveAsync, so "0" and "60" pass and "-1" or "61" are
    /// rejected before any API call.
    /// </summary>
    private const int MinLeadDays = 0;
    private const int MaxLeadDays = 60;

    /// <summary>
    /// Only the session is kept in a field, and it is null-checked at construction so CanEdit can
    /// read it later.
    /// </summary>
    private readonly ISessionService _session = session ?? throw new ArgumentNullException(nameof(session));

    [ObservableProperty] private string leadDaysText = string.Empty;
    [ObservableProperty] private string? errorText;
    [ObservableProperty] private string? successText;

    /// <summary>
    /// This is false when no user is signed in, because the null-conditional gives null, which does
    /// not equal Admin.
    /// </summary>
    public bool CanEdit => _session.CurrentUser?.Role == SelvoMex.Domain.Enums.UserRole.Admin;

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        SuccessText = null;
        try
        {
            var reminderSettings = await settings.GetReminderSettingsAsync().ConfigureAwait(true);
            // Invariant formatting matches the invariant parse in SaveAsync, so a loaded value
            // always parses back.
            LeadDaysText = reminderSettings.DefaultLeadDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (ApiException exception)
        {
            ErrorText = localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorText = null;
        SuccessText = null;
        // Text that is not a whole number, such as "" or "7.5", takes the same path as an
        // out-of-range value: IsBusy is not set and nothing is sent.
        if (!int.TryParse(LeadDaysText, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var leadDays)
            || leadDays < MinLeadDays || leadDays > MaxLeadDays)
        {
            ErrorText = localization.GetErrorMessage("ERR_M18_06");
            return;
        }

        IsBusy = true;
        try
        {
            var reminderSettings = await settings.SaveReminderSettingsAsync(new SelvoMex.Domain.Contracts.Settings.SaveReminderSettingsRequest(leadDays)).ConfigureAwait(true);
            // The text comes from the returned settings, not from leadDays, so the field shows
            // what the server stored.
            LeadDaysText = reminderSettings.DefaultLeadDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SuccessText = localization.GetString("Reminders_Saved");
            LogSaved(reminderSettings.DefaultLeadDays);
        }
        catch (ApiException exception)
        {
            ErrorText = localization.Describe(exception);
            LogRefused(exception.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [LoggerMessage(EventId = 6684, Level = LogLevel.Information,
        Message = "Preavis de rappel par defaut porte a {LeadDays} jours depuis ECR-M18-01")]
    private partial void LogSaved(int leadDays);

    [LoggerMessage(EventId = 6685, Level = LogLevel.Warning,
        Message = "Enregistrement du preavis refuse : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
