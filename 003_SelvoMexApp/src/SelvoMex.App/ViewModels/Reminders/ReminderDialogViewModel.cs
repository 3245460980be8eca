using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Reminders;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Reminders;

/// <summary>
/// Dialogue inline de création et de modification d'un rappel (M12) —
/// ouvert dans « Tous les rappels », la chronologie des notifications reste
/// visible derrière. Titre, catégorie, date d'échéance et l'avance facultative
/// des notifications, champ par champ avec un <c>ERR_M12_nn</c> sous chaque
/// champ fautif, libellés via <c>_localization.GetErrorMessage()</c>
/// (AGENTS.md règle 5). Hors visibilité liée à la session (règle 3) — le rôle
/// ne pilote que *Fiscal*.
/// </summary>
public sealed partial class ReminderDialogViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private const string TitleErrorKey = "ERR_M12_01";
    private const string DueDateErrorKey = "ERR_M12_02";
    private const string LeadDaysErrorKey = "ERR_M12_03";

    private const int MaxTitleLength = 120;

    /// <summary>0 = jour J uniquement (contrat du champ <c>leadDays</c>).</summary>
    private const int MinLeadDays = 0;

    /// <summary>
    /// Une année d'avance reste vivable sur un champ texte ; au-delà,
    /// l'échéance serait introuvable « Tous les rappels » chronologiquement.
    /// </summary>
    private const int MaxLeadDays = 365;

    private readonly IRemindersApiClient _reminders;
    private readonly LocalizationService _localization;
    private readonly ILogger<ReminderDialogViewModel> _logger;

    private ReminderRow? _editing;

    /// <summary>
    /// Vrai pour les rappels TaxObligation malgré leur création côté serveur
    /// (AGENTS.md règle 3 — le rôle pilote l'exposition, pas la validation). La
    /// catégorie reste figée au chemin fiscal de M11.
    /// </summary>
    private readonly bool _canUseTax;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private ReminderCategoryOption? selectedCategory;

    [ObservableProperty]
    private DateTime? dueDate;

    [ObservableProperty]
    private string? errorText;

    [ObservableProperty]
    private string titleText = string.Empty;

    [ObservableProperty]
    private string reminderTitle = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ReminderCategoryOption> categories = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LeadDaysHint))]
    private int leadDays = DefaultLeadDays;

    public ReminderDialogViewModel(
        IRemindersApiClient reminders,
        ISessionService session,
        LocalizationService localization,
        IMessenger messenger,
        ILogger<ReminderDialogViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(messenger);

        _reminders = reminders;
        _localization = localization;
        _logger = logger;
        // With no current user, the Tax option is not offered.
        _canUseTax = session.CurrentUser?.Role is UserRole.Admin or UserRole.Accountant;
        Categories = new ObservableCollection<ReminderCategoryOption>(BuildCategories(localization, _canUseTax));

        // The static lambda reaches the instance only through the recipient argument, so it
        // captures nothing.
        messenger.Register<ReminderDialogViewModel, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
    }

    public event EventHandler? Completed;

    /// <summary>
    /// Avance facultative choisie à la création, en jours avant l'échéance
    /// (<c>leadDays</c>, <see cref="SaveReminderRequest.LeadDays"/>) — 0 pour
    /// le jour J uniquement, <see cref="DefaultLeadDays"/> par défaut.
    /// </summary>
    private const int DefaultLeadDays = 7;

    /// <summary>Libellé du champ d'avance, l'entier interpolé au rendu.</summary>
    public string LeadDaysHint => _localization.GetFormattedString(
        "Reminders_Dialog_LeadDaysHint", ReminderText.FormatCount(LeadDays));

    /// <summary>
    /// Rappel de l'agenda médical — <c>title</c>/<c>category</c>/
    /// <c>dueDate</c> lui sont interdits côté serveur, le dialogue n'expose que
    /// la date d'échéance effective et l'avance facultative des notifications,
    /// sans catégorie ni titre modifiables.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditable))]
    private bool isLinked;

    public bool IsEditable => !IsLinked;

    /// <summary>Ouvre le dialogue en création (<c>null</c>) ou en modification.</summary>
    public void Open(ReminderRow? row)
    {
        // _editing must be set before ApplyTitle, which picks the "new" or "edit" heading from it.
        _editing = row;
        IsLinked = row?.IsLinked ?? false;
        ErrorText = null;

        if (row is null)
        {
            ReminderTitle = string.Empty;
            DueDate = DateTime.Today;
            LeadDays = DefaultLeadDays;
            // "Other" is always added by BuildCategories, so this lookup finds an option.
            SelectedCategory = Categories.FirstOrDefault(c => c.Value == ReminderCategory.Other);
        }
        else
        {
            ReminderTitle = row.Title;
            // The DateOnly becomes a DateTime at midnight for the date picker.
            DueDate = row.DueDate.ToDateTime(TimeOnly.MinValue);
            LeadDays = row.LeadDays;
            // Catégorie hors palette (TaxObligation / AgendaAppointment, créés
            // par les autres modules M12) — affichée en lecture seule,
            // repli sur « Autre ».
            SelectedCategory = Categories.FirstOrDefault(c => c.Value == row.Category)
                ?? Categories.FirstOrDefault(c => c.Value == ReminderCategory.Other);
        }

        ApplyTitle();
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel()
    {
        // Field values are left as they are. Open resets them on the next opening.
        IsOpen = false;
        ErrorText = null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation litteral par champ (AGENTS.md règle 4) — la première
        // erreur s'affiche sous son champ, le dialogue reste ouvert.
        var invalidKey = Validate();
        if (invalidKey is not null)
        {
            ErrorText = _localization.GetErrorMessage(invalidKey);
            return;
        }

        // IsBusy is reset in finally even when a non-API exception escapes this method.
        IsBusy = true;
        ErrorText = null;
        try
        {
            // Catégorie hors palette laissée sur le repli « Autre » : la
            // catégorie d'origine du rappel est conservée.
            var category = SelectedCategory?.Value ?? ReminderCategory.Other;
            // Open maps an out-of-palette category to "Other". If the field is still "Other" on
            // save, the original category is sent back instead. Explicitly choosing "Other" for
            // such a row therefore also keeps the original category.
            if (_editing is { } original && category == ReminderCategory.Other
                && Categories.All(c => c.Value != original.Category))
            {
                category = original.Category;
            }

            // Pour un rappel lié, le contrat PATCH ne porte plus que
            // leadDays — title/category/dueDate sont tous omis.
            var request = IsLinked
                ? new SaveReminderRequest(null, null, null, LeadDays)
                : new SaveReminderRequest(
                    ReminderTitle.Trim(),
                    category,
                    DateOnly.FromDateTime(DueDate!.Value),
                    LeadDays);

            if (_editing is { } editing)
            {
                await _reminders.UpdateReminderAsync(editing.Id, request);
            }
            else
            {
                await _reminders.CreateReminderAsync(request);
            }
        }
        catch (ApiException ex)
        {
            ErrorText = ReminderText.ResolveError(_localization, ex);
            LogSaveFailed(ex.StatusCode, ex.ErrorCode);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // The dialog is reached only on success. An ApiException returns earlier and leaves the
        // dialog open with its error.
        IsOpen = false;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clé ERR_M12_nn du premier champ fautif (ordre d'affichage du
    /// dialogue), <c>null</c> si le formulaire est valide.
    /// </summary>
    private string? Validate()
    {
        if (IsLinked)
        {
            // A linked reminder sends only leadDays, so title and due date are not checked.
            return IsLeadDaysInvalid(LeadDays) ? LeadDaysErrorKey : null;
        }

        var trimmedTitle = ReminderTitle.Trim();
        // Length is measured after trimming: "  abc  " counts as 3. An empty or whitespace-only
        // title fails, as does one over 120 characters.
        if (trimmedTitle.Length == 0 || trimmedTitle.Length > MaxTitleLength)
        {
            return TitleErrorKey;
        }

        if (DueDate is null)
        {
            return DueDateErrorKey;
        }

        return IsLeadDaysInvalid(LeadDays) ? LeadDaysErrorKey : null;
    }

    /// <summary>
    /// The bounds are inclusive, 0 to 365. For example, -1 and 366 are rejected.
    /// </summary>
    private static bool IsLeadDaysInvalid(int leadDays) => leadDays is < MinLeadDays or > MaxLeadDays;

    public void Receive(LanguageChangedMessage message)
    {
        // Renommage : la sélection fonctionnelle survit — un rappel fiscal ou
        // agenda (catégorie hors palette) reste sur ce statut, affiché en
        // lecture seule.
        var chosen = SelectedCategory?.Value ?? _editing?.Category ?? ReminderCategory.Other;
        // The options are rebuilt so their labels follow the new language. The selection is then
        // re-matched by value because the option instances are new.
        Categories = new ObservableCollection<ReminderCategoryOption>(
            BuildCategories(_localization, _canUseTax));
        SelectedCategory = Categories.FirstOrDefault(c => c.Value == chosen)
            ?? Categories.FirstOrDefault(c => c.Value == ReminderCategory.Other);
        ApplyTitle();
        // LeadDaysHint depends on the language, not only on LeadDays, so it must be raised by hand
        // here.
        OnPropertyChanged(nameof(LeadDaysHint));
    }

    private void ApplyTitle()
    {
        TitleText = _localization.GetString(
            _editing is null ? "Reminders_Dialog_TitleNew" : "Reminders_Dialog_TitleEdit");
    }

    private static List<ReminderCategoryOption> BuildCategories(LocalizationService localization, bool canUseTax)
    {
        // List order is display order. Tax is inserted between Administrative and Private only for
        // Admin or Accountant.
        var options = new List<ReminderCategoryOption>
        {
            new(ReminderCategory.Appointment,
                ReminderText.FormatCategory(localization, ReminderCategory.Appointment)),
            new(ReminderCategory.Administrative,
                ReminderText.FormatCategory(localization, ReminderCategory.Administrative)),
        };
        if (canUseTax)
        {
            options.Add(new ReminderCategoryOption(ReminderCategory.Tax,
                ReminderText.FormatCategory(localization, ReminderCategory.Tax)));
        }

        options.Add(new ReminderCategoryOption(ReminderCategory.Private,
            ReminderText.FormatCategory(localization, ReminderCategory.Private)));
        options.Add(new ReminderCategoryOption(ReminderCategory.Other,
            ReminderText.FormatCategory(localization, ReminderCategory.Other)));
        return options;
    }

    [LoggerMessage(
        EventId = 5221,
        Level = LogLevel.Warning,
        Message = "Enregistrement du rappel refusé : {StatusCode} {ErrorCode}")]
    private partial void LogSaveFailed(int statusCode, string errorCode);
}

/// <summary>Option de catégorie : valeur + libellé déjà résolu (règle 5).</summary>
public sealed record ReminderCategoryOption(ReminderCategory Value, string LabelText);
