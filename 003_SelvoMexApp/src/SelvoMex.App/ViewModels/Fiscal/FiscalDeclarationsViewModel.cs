/*
 * Loads the firm's monthly G50 declarations for a selected year from the fiscal API, keeps the raw
 * DTOs and projects them into localized display rows. Commands change the year, open the wizard or
 * print preview for a period, and mark a declaration filed or paid. Each successful marking
 * reloads the list, and so does each generation by the wizard. A language change rebuilds the rows
 * from the cached DTOs without a new API call. API failures become a localized error text plus a
 * structured warning carrying only the error code and the year or period key.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Déclarations fiscales du cabinet : une G50 par mois, de la création
/// par l'assistant à l'impression, en passant par le dépôt et le paiement.
/// </summary>
public sealed partial class FiscalDeclarationsViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly IClock _clock;
    private readonly ILogger<FiscalDeclarationsViewModel> _logger;
    /// <summary>
    /// Raw DTOs from the last successful load, kept so a language change can re-render without
    /// refetching; before any load it is empty, so a language change then shows an empty list.
    /// </summary>
    private IReadOnlyList<DeclarationRowDto> _rows = [];

    /// <param name="wizard">Assistant de génération des G50 : la liste
    /// est rechargée à chaque génération.</param>
    /// <param name="printPreview">Prévisualisation d'une déclaration avant
    /// impression.</param>
    public FiscalDeclarationsViewModel(
        IFiscalApiClient fiscal,
        G50WizardViewModel wizard,
        PrintPreviewViewModel printPreview,
        LocalizationService localization,
        ISessionService session,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalDeclarationsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(wizard);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);

        _fiscal = fiscal;
        Wizard = wizard;
        PrintPreview = printPreview;
        _localization = localization;
        _session = session;
        _clock = clock;
        _logger = logger;

        // The year shown starts as the clock's current year; nothing is fetched until
        // OnNavigatedToAsync or a command runs LoadAsync.
        Year = clock.Today.Year;

        // The returned task is discarded, so the reload is not awaited here; ApiExceptions are
        // still caught inside LoadAsync.
        wizard.Generated += (_, _) => _ = LoadAsync();
        // The static lambda captures nothing; the messenger hands the registered recipient back as
        // r.
        messenger.Register<FiscalDeclarationsViewModel, LanguageChangedMessage>(this,
            static (r, m) => r.Receive(m));
    }

    public G50WizardViewModel Wizard { get; }

    /// <summary>Prévisualisation du document fiscal imprimé.</summary>
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>
    /// Marquer une fiche comme déposée ou payée n'est pas une saisie : seul un
    /// administrateur peut le faire (P4).
    /// </summary>
    public bool CanEdit => _session.CurrentUser?.Role == UserRole.Admin;

    /// <summary>
    /// Every navigation to the view refetches the declarations for the current Year.
    /// </summary>
    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>
    /// Re-renders from the cached DTOs so row labels and the month name follow the new culture.
    /// </summary>
    public void Receive(LanguageChangedMessage message) => Apply(_rows);

    [ObservableProperty] private int year;
    [ObservableProperty] private string yearText = string.Empty;
    [ObservableProperty] private ObservableCollection<DeclarationRow> rows = [];
    [ObservableProperty] private bool isEmpty;
    [ObservableProperty] private string nextPeriodText = string.Empty;
    [ObservableProperty] private string errorText = string.Empty;

    [RelayCommand]
    private Task PreviousYearAsync() => ShiftYearAsync(-1);

    [RelayCommand]
    private Task NextYearAsync() => ShiftYearAsync(1);

    private async Task ShiftYearAsync(int direction)
    {
        // Year has no bounds; from 2026, PreviousYear gives 2025 and then reloads that year.
        Year += direction;
        await LoadAsync();
    }

    /// <summary>
    /// Ouvre l'assistant sur le mois précédant le mois en cours (P3) : en
    /// janvier 2027, on déclare décembre 2026.
    /// </summary>
    [RelayCommand]
    private async Task OpenWizardAsync()
    {
        var now = _clock.Today;
        // Uses day 1 before going back a month: on 15 March 2026 this gives 1 February 2026, so
        // the wizard opens on 2026/2.
        var firstOfMonth = new DateOnly(now.Year, now.Month, 1).AddMonths(-1);
        await Wizard.OpenAsync(firstOfMonth.Year, firstOfMonth.Month);
    }

    [RelayCommand]
    private async Task OpenPeriodAsync(DeclarationRow? row)
    {
        // A null row or a malformed period key is ignored without any error text.
        if (row is null || !TryParsePeriod(row.PeriodKey, out var year, out var month))
        {
            return;
        }
        await Wizard.OpenAsync(year, month);
    }

    [RelayCommand]
    private Task MarkFiledAsync(DeclarationRow? row) => MarkAsync(row, isPayment: false);

    [RelayCommand]
    private Task MarkPaidAsync(DeclarationRow? row) => MarkAsync(row, isPayment: true);

    private async Task MarkAsync(DeclarationRow? row, bool isPayment)
    {
        // CanEdit is checked again at execution time; for a non-admin the command does nothing and
        // shows no error.
        if (row is null || !CanEdit)
        {
            return;
        }

        ErrorText = string.Empty;
        try
        {
            if (isPayment)
            {
                // The clock's date, not a user-entered date, is sent as the payment or filing
                // date.
                await _fiscal.MarkDeclarationPaidAsync(row.Id, _clock.Today);
            }
            else
            {
                await _fiscal.MarkDeclarationFiledAsync(row.Id, _clock.Today);
            }
            // The list is reloaded only after the API call succeeds; on failure the displayed rows
            // stay as they were.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            // L1/L6 : un marquage refusé (déclaration absente, verrou de dépôt)
            // reste traçable ; aucun corps de réponse vers le journal.
            LogMarkingRefused(row.PeriodKey, ex.ErrorCode);
        }
    }

    /// <summary>
    /// Ouvre la prévisualisation d'impression de la déclaration.
    /// </summary>
    [RelayCommand]
    private async Task PrintAsync(DeclarationRow? row)
    {
        if (row is null)
        {
            return;
        }

        // The row's Id is previewed as the G50Mirror document type.
        await PrintPreview.OpenForEmissionAsync(
            DocumentType.G50Mirror, row.Id);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // The finally block clears IsBusy on every exit, including exceptions other than
        // ApiException, which propagate.
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            var rows = await _fiscal.GetDeclarationsAsync(Year);
            // On failure neither _rows nor the displayed rows nor YearText are updated.
            _rows = rows;
            Apply(_rows);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            // L1/L6 : seuls le code d'erreur et l'année sont journalisés.
            LogLoadFailed(Year, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Apply(IReadOnlyList<DeclarationRowDto> source)
    {
        // Zero-padded with invariant digits, so year 987 displays as "0987".
        YearText = Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
        Rows = new ObservableCollection<DeclarationRow>(
            source.Select(d => DeclarationRow.From(d, _localization)));
        IsEmpty = Rows.Count == 0;

        var now = _clock.Today;
        // Uses the same previous-month rule as OpenWizardAsync, based on today and not on the
        // selected Year.
        var nextPeriod = new DateOnly(now.Year, now.Month, 1).AddMonths(-1);
        NextPeriodText = _localization.GetFormattedString(
            "Fiscal_G50_NextPeriod",
            nextPeriod.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture));
    }

    // ── journaux structurés, sans identifiant de site ─────────────────

    [LoggerMessage(EventId = 6553, Level = LogLevel.Warning,
        Message = "Chargement des déclarations {Year} refusé ({ErrorCode})")]
    private partial void LogLoadFailed(int year, string errorCode);

    /// <summary>
    /// Source-generated logging; only the period key and error code are written.
    /// </summary>
    [LoggerMessage(EventId = 6554, Level = LogLevel.Warning,
        Message = "Marquage de la déclaration {PeriodKey} refusé ({ErrorCode})")]
    private partial void LogMarkingRefused(string periodKey, string errorCode);

    /// <summary>
    /// Expects "year-month" with exactly two parts: "2026-02" gives 2026 and 2, while "2026-02-01"
    /// fails. The month is not range-checked, so "2026-13" yields 13.
    /// </summary>
    private static bool TryParsePeriod(string periodKey, out int year, out int month)
    {
        // The out values are set before parsing; on a false return they may be partly filled, and
        // the caller ignores them.
        year = 0;
        month = 0;
        var parts = periodKey.Split('-');
        return parts.Length == 2
            && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out year)
            && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out month);
    }
}
