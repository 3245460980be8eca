/*
 * Holds the state of the modal form for creating or editing a user account and sends it to the
 * users API. OpenForCreate or OpenForEdit resets every field, rebuilds the localized role and
 * language lists and sets IsOpen. The list selections are copied into Role and PreferredLanguage
 * by the change handlers at the end of the class, and those two values are what the requests send.
 * SaveAsync validates the form, calls create or update, then closes the form and raises Saved on
 * success, or shows the localized API error in ErrorText.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Security;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Security;

/// <summary>Superposition modale de creation / modification d'un compte (CDU-31).</summary>
public sealed partial class UserDialogViewModel : ViewModelBase
{
    private readonly IUsersApiClient _users;
    private readonly LocalizationService _localization;
    private readonly ILogger<UserDialogViewModel> _logger;

    /// <summary>
    /// Null in create mode and set only by OpenForEdit; SaveAsync dereferences it in edit mode, so
    /// an edit save needs OpenForEdit to have run first.
    /// </summary>
    private int? _userId;

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private bool isCreateMode;
    [ObservableProperty] private string title = string.Empty;
    [ObservableProperty] private string username = string.Empty;
    [ObservableProperty] private string fullName = string.Empty;
    /// <summary>
    /// Bound indirectly: OnSelectedRoleChanged writes here, and OnRoleChanged then refreshes
    /// ShowsPractitioner.
    /// </summary>
    [ObservableProperty] private UserRole role = UserRole.Secretary;
    [ObservableProperty] private RoleOption? selectedRole;
    [ObservableProperty] private LanguageOption? selectedLanguage;
    [ObservableProperty] private PractitionerListItemDto? practitioner;
    [ObservableProperty] private Language preferredLanguage = Language.Fr;
    [ObservableProperty] private bool isActive = true;
    [ObservableProperty] private bool forcePasswordChange = true;
    [ObservableProperty] private string password = string.Empty;
    [ObservableProperty] private string passwordConfirmation = string.Empty;
    [ObservableProperty] private string errorText = string.Empty;
    [ObservableProperty] private ObservableCollection<PractitionerListItemDto> availablePractitioners = [];

    /// <summary>
    /// The setter is not observable, so BuildOptions raises the change notifications for this list
    /// and AvailableLanguages itself.
    /// </summary>
    public IReadOnlyList<RoleOption> AvailableRoles { get; private set; } = [];
    public IReadOnlyList<LanguageOption> AvailableLanguages { get; private set; } = [];

    public UserDialogViewModel(
        IUsersApiClient users,
        LocalizationService localization,
        ILogger<UserDialogViewModel> logger)
    {
        _users = users;
        _localization = localization;
        _logger = logger;
        // Fills the lists at construction so bindings have items before the first opening.
        BuildOptions();
    }

    public event EventHandler? Saved;

    /// <summary>Le lien praticien est affiche pour tout role autre que secretaire.</summary>
    public bool ShowsPractitioner { get => Role != UserRole.Secretary; }

    private void BuildOptions()
    {
        AvailableRoles =
        [
            new RoleOption(UserRole.Admin, _localization.GetEnumLabel("UserRole_Admin")),
            new RoleOption(UserRole.Doctor, _localization.GetEnumLabel("UserRole_Doctor")),
            new RoleOption(UserRole.Secretary, _localization.GetEnumLabel("UserRole_Secretary")),
        ];
        AvailableLanguages =
        [
            new LanguageOption(Language.Fr, _localization.GetString("Common_LanguageFrench")),
            new LanguageOption(Language.Ar, _localization.GetString("Common_LanguageArabic")),
        ];
        // Needed because AvailableRoles and AvailableLanguages are plain properties; without these
        // calls the views would keep showing the old lists.
        OnPropertyChanged(nameof(AvailableRoles));
        OnPropertyChanged(nameof(AvailableLanguages));
    }

    /// <summary>Ouvre la fiche en mode creation.</summary>
    public void OpenForCreate(IEnumerable<PractitionerListItemDto> practitioners)
    {
        // Runs on each opening so the labels follow the current localization.
        BuildOptions();
        _userId = null;
        IsCreateMode = true;
        Title = _localization.GetString("Users_New");
        Username = string.Empty;
        FullName = string.Empty;
        // First throws if no option matches; Secretary is one of the three built options, so this
        // lookup finds an item.
        SelectedRole = AvailableRoles.First(r => r.Value == UserRole.Secretary);
        Practitioner = null;
        SelectedLanguage = AvailableLanguages.First(l => l.Value == Language.Fr);
        IsActive = true;
        ForcePasswordChange = true;
        Password = string.Empty;
        PasswordConfirmation = string.Empty;
        ErrorText = string.Empty;
        // Copies the caller's sequence into a new collection, so later changes to that sequence do
        // not affect the form.
        AvailablePractitioners = [.. practitioners];
        IsOpen = true;
    }

    /// <summary>Ouvre la fiche en mode modification ; le login n'est pas modifiable.</summary>
    public void OpenForEdit(UserListItemDto account, IEnumerable<PractitionerListItemDto> practitioners)
    {
        ArgumentNullException.ThrowIfNull(account);
        BuildOptions();
        _userId = account.Id;
        IsCreateMode = false;
        Title = account.Username;
        Username = account.Username;
        FullName = account.FullName;
        // Throws InvalidOperationException if account.Role is not Admin, Doctor or Secretary.
        SelectedRole = AvailableRoles.First(r => r.Value == account.Role);
        SelectedLanguage = AvailableLanguages.First(l => l.Value == account.PreferredLanguage);
        IsActive = account.IsActive;
        ForcePasswordChange = account.ForcePasswordChange;
        Password = string.Empty;
        PasswordConfirmation = string.Empty;
        ErrorText = string.Empty;
        // Assigned before the lookup below so the match is searched in the new list.
        AvailablePractitioners = [.. practitioners];
        // Null when no listed practitioner has the account's PractitionerId, which leaves the link
        // empty.
        Practitioner = AvailablePractitioners.FirstOrDefault(p => p.Id == account.PractitionerId);
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closes without saving; the other fields stay as they are until the next opening resets
        // them.
        IsOpen = false;
        Password = string.Empty;
        PasswordConfirmation = string.Empty;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorText = string.Empty;
        // The checks run in order and stop at the first failure; a blank full name and a blank
        // login give the same error code.
        if (string.IsNullOrWhiteSpace(FullName))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M16_13");
            return;
        }
        if (IsCreateMode && string.IsNullOrWhiteSpace(Username))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M16_13");
            return;
        }
        // Exact, case-sensitive comparison, applied only when creating, since editing never sends
        // a password.
        if (IsCreateMode && !string.Equals(Password, PasswordConfirmation, StringComparison.Ordinal))
        {
            ErrorText = _localization.GetErrorMessage("ERR_M16_05");
            return;
        }
        // Cleared in the finally block, so it is reset on success and on an API error alike.
        IsBusy = true;
        try
        {
            if (IsCreateMode)
            {
                // The login and full name are trimmed but the password is sent as typed;
                // ConfigureAwait(true) resumes on the captured context so the property updates
                // after the await run there.
                await _users.CreateUserAsync(new CreateUserRequest(Username.Trim(), FullName.Trim(), Role,
                    Practitioner?.Id, PreferredLanguage, Password, ForcePasswordChange)).ConfigureAwait(true);
            }
            else
            {
                // The update sends neither the login nor a password, and it is the only request
                // that carries IsActive.
                await _users.UpdateUserAsync(_userId!.Value, new UpdateUserRequest(FullName.Trim(), Role,
                    Practitioner?.Id, PreferredLanguage, IsActive)).ConfigureAwait(true);
            }
            IsOpen = false;
            Password = string.Empty;
            PasswordConfirmation = string.Empty;
            // Raised only after a successful call, once the form is closed and the password fields
            // are cleared.
            Saved?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught; the form stays open with the entered values so the user
            // can correct them, and any other exception propagates.
            ErrorText = _localization.Describe(ex);
            LogRefused(ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Its body is generated from this attribute, and it logs the server error code at warning
    /// level.
    /// </summary>
    [LoggerMessage(EventId = 6664, Level = LogLevel.Warning, Message = "Fiche compte refusee : {ErrorCode}")]
    private partial void LogRefused(string errorCode);

    /// <summary>
    /// ShowsPractitioner is computed from Role, so its change has to be announced here.
    /// </summary>
    partial void OnRoleChanged(UserRole value) => OnPropertyChanged(nameof(ShowsPractitioner));
    /// <summary>
    /// A null selection is ignored, so the last chosen role stays in Role.
    /// </summary>
    partial void OnSelectedRoleChanged(RoleOption? value) { if (value is not null) Role = value.Value; }
    partial void OnSelectedLanguageChanged(LanguageOption? value) { if (value is not null) PreferredLanguage = value.Value; }

    /// <summary>Option de role portant sa valeur et son libelle.</summary>
    public sealed record RoleOption(UserRole Value, string Label);

    /// <summary>Option de langue preferee portant sa valeur et son libelle.</summary>
    public sealed record LanguageOption(Language Value, string Label);
}
