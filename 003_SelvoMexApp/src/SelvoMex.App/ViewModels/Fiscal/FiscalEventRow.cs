using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Vue aplatie d'un <see cref="FiscalEventDto"/> pour la liste de l'agenda fiscal : jour
/// de l'echeance, titre localise, libelle humain du statut ("En retard", "Dans Nj"...).
/// Le titre est resolu a la construction ; les valeurs de statut sont recalculees par
/// <see cref="Apply"/>.
/// </summary>
/// <remarks>
/// Les drapeaux de statut (En retard / Fait) sont des proprietes reactives et non des
/// fonctions : le .xaml les lie en binding.
/// </remarks>
public sealed partial class FiscalEventRow : ObservableObject
{
    /// <summary>Identifiant de l'evenement.</summary>
    public int Id { get; init; }

    /// <summary>Titre localise (FR ou AR selon <see cref="LocalizationService"/>).</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Direction d'affichage du titre (<see cref="BidiText.ResolveFlowDirection"/>),
    /// calculee depuis le titre.</summary>
    public FlowDirection TitleFlow { get; init; }

    /// <summary>Date de l'echeance, format court fixe en invariant ("dd/MM/yyyy").</summary>
    public string DateText { get; init; } = string.Empty;

    /// <summary>Jour du mois (01-31), affiche en grand dans la carte agenda.</summary>
    public string DayText { get; init; } = string.Empty;

    /// <summary>Libelle humain du statut ("Fait" / "En retard de Nj" / "Aujourd'hui" /
    /// "Dans Nj"). Recalcule a <see cref="Apply"/>.</summary>
    [ObservableProperty]
    private string statusText = string.Empty;

    /// <summary>Vrai si l'echeance est en retard (<see cref="FiscalEventStatus.Overdue"/>).</summary>
    [ObservableProperty]
    private bool isOverdue;

    /// <summary>Vrai si l'echeance est marquee faite (<see cref="FiscalEventStatus.Done"/>).</summary>
    [ObservableProperty]
    private bool isDone;

    /// <summary>Vrai si l'echeance tombe dans la fenetre de preavis (date dans
    /// <see cref="FiscalEventDto.LeadDays"/> jours, ni en retard ni faite).</summary>
    [ObservableProperty]
    private bool isDueSoon;

    /// <summary>Nombre de jours de preavis de l'echeance, affiche tel quel.</summary>
    [ObservableProperty]
    private string leadDaysText = string.Empty;

    /// <summary>Vrai si l'evenement est cree de toutes pieces (RuleCode == null) plutot que
    /// calcule depuis une regle.</summary>
    public bool IsCustom { get; init; }

    /// <summary>Vrai si l'evenement est lie a une declaration.</summary>
    public bool IsLinkedToDeclaration { get; init; }

    /// <summary>
    /// Construit la ligne d'affichage depuis son DTO et la langue courante. Ne conserve pas
    /// de reference au DTO : <see cref="Apply"/> sert a recalculer les valeurs mutables
    /// (statut, jours restants) sans toucher aux cles de navigation.
    /// </summary>
    public static FiscalEventRow From(FiscalEventDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);
        // The title is picked once and its flow direction is resolved from the same string. Both
        // are init-only, so a language change needs a new row.
        var title = PickTitle(dto, localization);
        var row = new FiscalEventRow
        {
            Id = dto.Id,
            Title = title,
            TitleFlow = BidiText.ResolveFlowDirection(title),
            DateText = dto.DueDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            DayText = dto.DueDate.Day.ToString("00", CultureInfo.InvariantCulture),
            IsCustom = dto.RuleCode is null,
            IsLinkedToDeclaration = dto.IsLinkedToDeclaration
        };
        // Status values go through Apply so the same code can refresh an existing row later
        // without rebuilding its identity fields.
        row.Apply(dto, localization);
        return row;
    }

    /// <summary>
    /// (Re)calcule les valeurs mutables depuis le DTO et la langue courante : libelle humain
    /// du statut, jours de preavis, drapeaux <see cref="IsOverdue"/>/<see cref="IsDone"/>/<see cref="IsDueSoon"/>.
    /// </summary>
    public void Apply(FiscalEventDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);
        // IsDone and IsOverdue must be set before IsDueSoon, which reads them back.
        IsDone = dto.Status == FiscalEventStatus.Done;
        IsOverdue = dto.Status == FiscalEventStatus.Overdue;
        LeadDaysText = dto.LeadDays.ToString(CultureInfo.InvariantCulture);
        // The bound is inclusive: with LeadDays 7, an event 7 days away is already due soon. Zero
        // and negative day counts also pass when the status is neither Done nor Overdue.
        IsDueSoon = !IsDone && !IsOverdue && dto.DaysUntilDue <= dto.LeadDays;
        StatusText = ResolveStatusText(dto, localization);
    }

    /// <summary>
    /// Libelle humain d'un statut d'echeance ("En retard", "Fait", "Aujourd'hui",
    /// "Dans Nj"), tire uniquement de <see cref="LocalizationService"/>.
    /// </summary>
    private static string ResolveStatusText(FiscalEventDto dto, LocalizationService localization)
    {
        // Done takes precedence over the day count, even when the due date is past.
        if (dto.Status == FiscalEventStatus.Done)
        {
            return localization.GetString("Fiscal_Calendar_StatusDone");
        }

        // A negative count means late and is shown as a positive number: -3 gives the late text
        // with 3. Zero gives today, and 5 gives the "in" text with 5.
        var days = dto.DaysUntilDue;
        return days < 0
            ? localization.GetFormattedString("Fiscal_Calendar_StatusLate", -days)
            : days == 0
                ? localization.GetString("Fiscal_Calendar_StatusToday")
                : localization.GetFormattedString("Fiscal_Calendar_StatusIn", days);
    }

    /// <summary>
    /// Choisit le titre a afficher selon la langue courante. Repli sur le francais si le
    /// titre arabe est absent.
    /// </summary>
    internal static string PickTitle(FiscalEventDto dto, LocalizationService localization) =>
        localization.CurrentLanguage == Language.Ar && !string.IsNullOrWhiteSpace(dto.TitleAr)
            ? dto.TitleAr!
            : dto.TitleFr;
}
