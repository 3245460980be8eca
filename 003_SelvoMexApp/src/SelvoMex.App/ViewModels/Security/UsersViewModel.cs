/*
 * Backs a screen that lists user accounts and practitioners in two grids, with inline editors for
 * each and a password reset that shows a temporary password. Both lists are fetched from the users
 * API client and turned into row records with display-ready text. A reload runs on navigation, on
 * the load command and whenever either editor raises Saved. Every operation sets IsBusy, clears
 * ErrorText and forgets any shown temporary password before calling the API. An ApiException
 * becomes localized ErrorText plus a warning log entry.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Security;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Security;

/// <summary>
/// ECR-M16-03 inline editing panel: two DataGrids (practitioners and accounts), inline edit, filters,
/// empty hints, password reset with the one-time temporary password displayed once.
/// </summary>
public sealed partial class UsersViewModel : ViewModelBase
{
    // Em dash placeholder for unset nullable columns.
    private const string NoValue = "—";

    private readonly IUsersApiClient _users;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly ILogger<UsersViewModel> _logger;

    public UsersViewModel(
        IUsersApiClient users,
        UserDialogViewModel userDialog,
        PractitionerDialogViewModel practitionerDialog,
        LocalizationService localization,
        ISessionService session,
        ILogger<UsersViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(userDialog);
        ArgumentNullException.ThrowIfNull(practitionerDialog);
        ArgumentNullException.ThrowIfNull(session);

        _users = users;
        _localization = localization;
        _session = session;
        _logger = logger;

        UserDialog = userDialog;
        PractitionerDialog = practitionerDialog;
        // Saving in either editor reloads both grids and the selectable practitioners, so a newly
        // created practitioner reaches the account dropdown. ConfigureAwait(true) keeps the
        // continuation on the captured context, because LoadAsync sets bound properties.
        UserDialog.Saved += async (_, _) => await LoadAsync().ConfigureAwait(true);
        PractitionerDialog.Saved += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    /// <summary>ECR-M16-03B inline account editor.</summary>
    public UserDialogViewModel UserDialog { get; }

    /// <summary>ECR-M16-03A2 inline practitioner editor.</summary>
    public PractitionerDialogViewModel PractitionerDialog { get; }

    [ObservableProperty]
    public partial ObservableCollection<UserRow> Accounts { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<PractitionerRow> Practitioners { get; set; } = [];

    /// <summary>Active practitioners offered to the account dialog's dropdown.</summary>
    [ObservableProperty]
    public partial ObservableCollection<PractitionerListItemDto> SelectablePractitioners { get; set; } = [];

    [ObservableProperty]
    public partial string? Search { get; set; }

    [ObservableProperty]
    public partial string? ErrorText { get; set; }

    /// <summary>The one-time temporary password, kept in memory only and shown on the success strip.</summary>
    [ObservableProperty]
    public partial string? TemporaryPassword { get; set; }

    [ObservableProperty]
    public partial string? TemporaryPasswordHeadline { get; set; }

    /// <summary>
    /// This is computed, not an observable property, so its change is raised by hand after Accounts
    /// is replaced. Edits made inside the existing collection raise no notification for it.
    /// </summary>
    public bool HasNoAccounts => Accounts.Count == 0;

    public bool HasNoPractitioners => Practitioners.Count == 0;

    /// <summary>Current session user id, used to flag the admin's own row.</summary>
    public int CurrentUserId => _session.CurrentUser?.Id ?? 0;

    /// <summary>
    /// False when no user is signed in.
    /// </summary>
    public bool IsAdmin => _session.CurrentUser?.Role == Domain.Enums.UserRole.Admin;

    public override Task OnNavigatedToAsync() => LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true;
        ErrorText = null;
        ForgetTemporaryPassword();
        try
        {
            // Search filters only the account list; practitioners are always fetched whole. No
            // collection is replaced until both awaits succeed, so if the second call throws, the
            // previous rows stay on screen.
            var accounts = await _users.ListUsersAsync(Search).ConfigureAwait(true);
            var practitioners = await _users.ListPractitionersAsync().ConfigureAwait(true);
            Accounts = new ObservableCollection<UserRow>(accounts.Select(ToRow));
            Practitioners = new ObservableCollection<PractitionerRow>(practitioners.Select(ToRow));
            // The grid keeps inactive practitioners, but the account editor is offered only the
            // active ones.
            SelectablePractitioners = new ObservableCollection<PractitionerListItemDto>(practitioners.Where(p => p.IsActive));
            OnPropertyChanged(nameof(HasNoAccounts));
            OnPropertyChanged(nameof(HasNoPractitioners));
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught. Any other exception propagates after the finally block
            // has reset IsBusy.
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Swaps the account editor into create mode.</summary>
    [RelayCommand]
    private void NewUser() => UserDialog.OpenForCreate(SelectablePractitioners);

    [RelayCommand]
    private void EditUser(UserRow? account)
    {
        // A null row is ignored rather than opening an empty editor. The editor receives the row's
        // source DTO and the current selectable practitioners.
        if (account is not null)
        {
            UserDialog.OpenForEdit(account.Source, SelectablePractitioners);
        }
    }

    /// <summary>Swaps the practitioner editor into create mode (ECR-M16-03A2).</summary>
    [RelayCommand]
    private void NewPractitioner() => PractitionerDialog.OpenForCreate();

    [RelayCommand]
    private void EditPractitioner(PractitionerRow? practitioner)
    {
        if (practitioner is not null)
        {
            PractitionerDialog.OpenForEdit(practitioner.Source);
        }
    }

    [RelayCommand]
    private async Task ResetPasswordAsync(UserRow? account)
    {
        if (account is null)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;
        // Clearing first means a failed reset cannot leave an earlier account's password displayed
        // under the new attempt.
        ForgetTemporaryPassword();
        try
        {
            var result = await _users.ResetPasswordAsync(account.Source.Id).ConfigureAwait(true);
            TemporaryPassword = result.TemporaryPassword;
            TemporaryPasswordHeadline = _localization.GetFormattedString("Users_TemporaryPasswordTitle", account.Username);
            LogPasswordReset(account.Source.Id);

            // RG-M16-016: the affected account must change its password at next login — reflect it in the row.
            var refreshed = await _users.ListUsersAsync(Search).ConfigureAwait(true);
            // This reuses the current Search filter. If this refresh throws after the reset
            // succeeded, the new temporary password stays shown alongside ErrorText.
            Accounts = new ObservableCollection<UserRow>(refreshed.Select(ToRow));
            OnPropertyChanged(nameof(HasNoAccounts));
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

    [RelayCommand]
    private void DismissTemporaryPassword() => ForgetTemporaryPassword();

    /// <summary>
    /// Missing values show the em dash, for example an account with no practitioner or no recorded
    /// login. The role label key is built from the enum name, so role Admin looks up
    /// "UserRole_Admin". The last argument is true only for the signed-in user's own row.
    /// </summary>
    private UserRow ToRow(UserListItemDto account) => new(
        account,
        account.Username,
        account.FullName,
        _localization.GetEnumLabel($"UserRole_{account.Role}"),
        account.PractitionerName ?? NoValue,
        account.LastLoginAtUtc is { } lastLogin ? FormatLocalDateTime(lastLogin) : NoValue,
        account.IsActive,
        account.ForcePasswordChange,
        account.Id == CurrentUserId);

    /// <summary>
    /// A Specialty that is null or only spaces shows the em dash. A LinkedUserCount of 0 gives the
    /// em dash and a true flag; a count of 3 gives the "Users_LinkedAccounts" text formatted with 3
    /// and a false flag.
    /// </summary>
    private PractitionerRow ToRow(PractitionerListItemDto practitioner) => new(
        practitioner,
        practitioner.FullName,
        string.IsNullOrWhiteSpace(practitioner.Specialty) ? NoValue : practitioner.Specialty!,
        practitioner.ColorHex,
        practitioner.LinkedUserCount == 0 ? NoValue : _localization.GetFormattedString("Users_LinkedAccounts", practitioner.LinkedUserCount),
        practitioner.LinkedUserCount == 0,
        practitioner.IsActive);

    /// <summary>API timestamps are UTC; the grid shows the workstation local time.</summary>
    private static string FormatLocalDateTime(DateTime utcValue)
    {
        // SpecifyKind relabels the value without shifting it. Without this step, a value whose
        // Kind is Local would pass through ToLocalTime unchanged. The "g" format gives the short
        // date and short time of the current culture.
        var asUtc = DateTime.SpecifyKind(utcValue, DateTimeKind.Utc);
        return asUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void ForgetTemporaryPassword()
    {
        // Both are cleared together so the headline and the password leave the success strip at
        // the same time.
        TemporaryPassword = null;
        TemporaryPasswordHeadline = null;
    }

    // Message bodies carry only ids and refusal codes — never the temporary password.
    [LoggerMessage(EventId = 6661, Level = LogLevel.Information, Message = "Mot de passe du compte {UserId} reinitialise depuis ECR-M16-03 (RG-M16-016)")]
    private partial void LogPasswordReset(int userId);

    /// <summary>
    /// Only the refusal code is written; the localized message shown to the user is not logged.
    /// </summary>
    [LoggerMessage(EventId = 6663, Level = LogLevel.Warning, Message = "Geste refuse sur ECR-M16-03 : {ErrorCode}")]
    private partial void LogRefused(string errorCode);
}
