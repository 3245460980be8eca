using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Écran d'accueil du module Rapports : le catalogue des rapports visibles
/// pour le rôle courant, regroupés par section. Ne sélectionne pas de
/// rapport : chaque carte porte son code, la sélection est faite par
/// action utilisateur.
/// </summary>
public sealed partial class ReportsHubViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly ISessionService _session;
    private readonly LocalizationService _localization;

    /// <summary>
    /// Rapport choisi par l'utilisateur. Le niveau supérieur (page) écoute
    /// cet événement et affiche l'écran du rapport.
    /// </summary>
    public event EventHandler<ReportCode>? OpenRequested;

    /// <summary>
    /// Sections du catalogue, filtrées par rôle. Les sections qui ne
    /// concernent aucun rapport du rôle n'apparaissent pas (ordre de
    /// <see cref="ReportSection"/>).
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ReportSectionGroup> sections = [];

    public ReportsHubViewModel(
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);

        _session = session;
        _localization = localization;

        BuildSections();

        // The handler is static and receives the recipient as an argument, so the lambda captures
        // nothing. A language change rebuilds every section so the titles and cards are read again
        // in the new language.
        messenger.Register<ReportsHubViewModel, LanguageChangedMessage>(
            this, static (r, m) => r.Receive(m));
    }

    /// <summary>
    /// Action explicite sur une carte : émet la demande d'ouverture, que le
    /// module relaie à la page.
    /// </summary>
    [RelayCommand]
    private void Open(ReportCard? card)
    {
        // A null card, such as a command parameter that is not bound, is ignored rather than
        // raising an event.
        if (card is not null)
        {
            OpenRequested?.Invoke(this, card.Code);
        }
    }

    public void Receive(LanguageChangedMessage message)
    {
        BuildSections();
    }

    private void BuildSections()
    {
        // With no signed-in user the catalog is empty and the hub shows no section.
        var role = _session.CurrentUser?.Role;
        var visible = role is null
            ? Array.Empty<ReportDefinition>()
            : ReportCatalog.For(role.Value);

        var built = new ObservableCollection<ReportSectionGroup>();
        // Sections are ordered by the numeric value of the ReportSection enum, not by their
        // localized title, so the order is the same in every language.
        foreach (var group in visible.GroupBy(static definition => definition.Section)
            .OrderBy(static group => group.Key))
        {
            var cards = new List<ReportCard>();
            cards.AddRange(group.Select(definition => ReportCard.From(definition, _localization)));

            built.Add(new ReportSectionGroup(
                group.Key,
                ReportText.Section(_localization, group.Key),
                cards));
        }

        // The collection is replaced as a whole, so the bound view gets a single property change
        // instead of one notification per added group.
        Sections = built;
    }
}
