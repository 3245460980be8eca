/*
 * Builds the settings hub's side navigation as rows, each pairing a localized title, an icon and
 * one of the child view models injected into the constructor. Every user gets eight sections, and
 * admins get three more. Changing the selection starts that child's OnNavigatedToAsync through the
 * generated change hook. Entering the hub awaits the cabinet panel and then the selected panel. A
 * language change message rebuilds the rows and restores the selection by view model reference.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Backups;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Security;
using Wpf.Ui.Controls;

namespace SelvoMex.App.ViewModels.Settings;

/// <summary>
/// Hub des reglages : navigation laterale vers chaque panneau (ECR-M16-02,
/// 05-Ecrans-XAML/520). Le panneau Cabinet est charge
/// d'emblee ; les autres chargent a la demande.
/// </summary>
public sealed partial class SettingsHubViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;

    [ObservableProperty] private ObservableCollection<SettingsSectionRow> sections = [];
    [ObservableProperty] private SettingsSectionRow? selectedSection;

    public SettingsHubViewModel(CabinetIdentityViewModel cabinetIdentity, AppearanceViewModel appearance,
        CatalogViewModel catalog, RemindersSettingsViewModel reminders, SequencesViewModel sequences,
        LicenseViewModel license, WorkstationViewModel workstation, BackupsSettingsViewModel backups,
        UsersViewModel users, AuditLogViewModel audit, FreshStartViewModel freshStart,
        LocalizationService localization, ISessionService session, IMessenger messenger)
    {
        // Messenger and session are checked because the constructor uses both at once: it
        // registers with the messenger, and BuildSections reads the session.
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(session);
        _localization = localization;
        _session = session;

        CabinetIdentity = cabinetIdentity;
        Appearance = appearance;
        Catalog = catalog;
        Reminders = reminders;
        Sequences = sequences;
        License = license;
        Workstation = workstation;
        Backups = backups;
        Users = users;
        Audit = audit;
        FreshStart = freshStart;

        // After registration, Receive runs for each LanguageChangedMessage this messenger
        // delivers.
        messenger.Register(this);

        // Building here selects the Cabinet row, and through OnSelectedSectionChanged that already
        // starts loading CabinetIdentity without waiting.
        BuildSections();
    }

    public CabinetIdentityViewModel CabinetIdentity { get; }
    public AppearanceViewModel Appearance { get; }
    public CatalogViewModel Catalog { get; }
    public RemindersSettingsViewModel Reminders { get; }
    public SequencesViewModel Sequences { get; }
    public LicenseViewModel License { get; }
    public WorkstationViewModel Workstation { get; }
    public BackupsSettingsViewModel Backups { get; }
    public UsersViewModel Users { get; }
    public AuditLogViewModel Audit { get; }
    public FreshStartViewModel FreshStart { get; }

    public override async Task OnNavigatedToAsync()
    {
        // The cabinet panel is always loaded first. When Cabinet is also the selected section, as
        // it is by default, the next step loads it a second time.
        await CabinetIdentity.OnNavigatedToAsync().ConfigureAwait(true);
        if (SelectedSection?.ViewModel is ViewModelBase viewModel)
        {
            await viewModel.OnNavigatedToAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Only the cabinet panel is told the hub is being left; the other panels get no
    /// OnNavigatedFromAsync call here.
    /// </summary>
    public override Task OnNavigatedFromAsync() => CabinetIdentity.OnNavigatedFromAsync();

    /// <summary>
    /// Les libelles de section dependent de la culture : reconstruits quand
    /// ECR-M02-05 notifie le changement de langue.
    /// </summary>
    public void Receive(LanguageChangedMessage message)
    {
        // This is captured before BuildSections, because that method resets SelectedSection to the
        // first row.
        var current = SelectedSection?.ViewModel;
        BuildSections();
        // Rows are recreated, so the match is by view model reference. If the old panel is not in
        // the new list, such as an admin panel after the user is no longer admin, the selection
        // falls back to the first row.
        SelectedSection = Sections.FirstOrDefault(s => s.ViewModel == current) ?? Sections.FirstOrDefault();
    }

    private void BuildSections()
    {
        // ECR-M90-05 : les panneaux Utilisateurs, Piste d'audit et Nouveau depart
        // sont l'administration du cabinet ; les autres sections restent a tous.
        var isAdministrator = _session.CurrentUser?.Role == SelvoMex.Domain.Enums.UserRole.Admin;
        var rows = new List<SettingsSectionRow>
        {
            new(_localization.GetString("Settings_Section_Cabinet"), SymbolRegular.Building24, CabinetIdentity),
            new(_localization.GetString("Settings_Section_Appearance"), SymbolRegular.Color24, Appearance),
            new(_localization.GetString("Settings_Section_Catalog"), SymbolRegular.LeafOne24, Catalog),
            new(_localization.GetString("Settings_Section_Reminders"), SymbolRegular.MailInbox24, Reminders),
            new(_localization.GetString("Settings_Section_Sequences"), SymbolRegular.TextNumberListLtr24, Sequences),
            new(_localization.GetString("Settings_Section_Backups"), SymbolRegular.Cloud48, Backups),
            new(_localization.GetString("Settings_Section_Workstation"), SymbolRegular.PlugConnected24, Workstation),
            new(_localization.GetString("Settings_Section_License"), SymbolRegular.PersonBoard24, License),
        };

        if (isAdministrator)
        {
            rows.Add(new SettingsSectionRow(
                _localization.GetString("Settings_Section_Users"), SymbolRegular.PeopleTeam24, Users));
            rows.Add(new SettingsSectionRow(
                _localization.GetString("Settings_Section_Audit"), SymbolRegular.History24, Audit));
            rows.Add(new SettingsSectionRow(
                _localization.GetString("Settings_Section_FreshStart"), SymbolRegular.Eraser24, FreshStart));
        }

        Sections = new ObservableCollection<SettingsSectionRow>(rows);
        // The list always holds the eight fixed entries, so index 0 exists and is always the
        // Cabinet row.
        SelectedSection = rows[0];
    }

    partial void OnSelectedSectionChanged(SettingsSectionRow? value)
    {
        if (value?.ViewModel is ViewModelBase viewModel)
        {
            // The returned task is discarded, so the selection change does not wait for loading,
            // and each change of selection starts a new load.
            _ = viewModel.OnNavigatedToAsync();
        }
    }
}
