/*
 * Drives a four-step dialog that loads a G50 draft for one month from the fiscal API and shows its
 * VAT, payroll and summary lines. It then asks the API to generate the declaration, with an
 * optional stamp duty amount. OpenAsync resets the dialog and loads the draft. The draft is kept
 * in _draft so the total can be recomputed whenever the stamp duty text changes. Navigation skips
 * the VAT step when the draft is not VAT liable, and the period lock and status flags from the
 * draft gate both navigation and generation.
 */
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Fiscal;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SelvoMex.App.ViewModels.Fiscal;

public sealed partial class G50WizardViewModel(
    IFiscalApiClient fiscal,
    LocalizationService localization,
    IClock clock,
    ILogger<G50WizardViewModel> logger) : ViewModelBase
{
    /// <summary>
    /// Only the clock parameter is null-checked at construction, so a null clock throws here.
    /// </summary>
    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public event EventHandler? Generated;

    public event EventHandler<(int Year, int Month)>? ClosureRequested;

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private int year;

    [ObservableProperty]
    private int month;

    /// <summary>
    /// CanGoNext requires a locked period, so a change here re-queries NextCommand and refreshes
    /// CanGenerate.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(NextCommand)), NotifyPropertyChangedFor(nameof(CanGenerate))]
    private bool isPeriodLocked;

    [ObservableProperty]
    private bool isVatLiable;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGenerate))]
    private bool hasNoPayslip;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGenerate))]
    private bool isAlreadyGenerated;

    /// <summary>
    /// Values run from PeriodStep (1) to SummaryStep (4). Each change raises the four step flags
    /// and re-queries both navigation commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPeriodStep))]
    [NotifyPropertyChangedFor(nameof(IsVatStep))]
    [NotifyPropertyChangedFor(nameof(IsPayrollStep))]
    [NotifyPropertyChangedFor(nameof(IsSummaryStep))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    [NotifyCanExecuteChangedFor(nameof(PreviousCommand))]
    private int step = PeriodStep;

    private const int PeriodStep = 1;
    private const int VatStep = 2;
    private const int PayrollStep = 3;
    private const int SummaryStep = 4;

    [ObservableProperty]
    private string periodTitle = string.Empty;

    [ObservableProperty]
    private ObservableCollection<G50RubricRow> vatRows = [];

    [ObservableProperty]
    private ObservableCollection<G50RubricRow> payrollRows = [];

    [ObservableProperty]
    private ObservableCollection<G50RubricRow> summaryRows = [];

    [ObservableProperty]
    private string stampDutyText = string.Empty;

    /// <summary>
    /// Editing the stamp duty text recomputes the displayed total at once.
    /// </summary>
    partial void OnStampDutyTextChanged(string value) => this.RefreshTotal();

    [ObservableProperty]
    private string totalText = string.Empty;

    [ObservableProperty]
    private string errorText = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGenerate))]
    private TaxRegime regime = TaxRegime.Real;

    /// <summary>
    /// Holds the last draft that loaded successfully, or null after a failed load. With null, the
    /// total falls back to the stamp duty alone.
    /// </summary>
    private G50DraftDto? _draft;

    public bool IsPeriodStep => this.Step == PeriodStep;

    public bool IsVatStep => this.Step == VatStep;

    public bool IsPayrollStep => this.Step == PayrollStep;

    public bool IsSummaryStep => this.Step == SummaryStep;

    /// <summary>
    /// Example: with a locked period that is not yet generated, the Real regime with no payslip
    /// gives false, while any other regime gives true.
    /// </summary>
    public bool CanGenerate => this.IsPeriodLocked && !this.IsAlreadyGenerated
        && (this.Regime != TaxRegime.Real || !this.HasNoPayslip);

    public async Task OpenAsync(int year, int month)
    {
        this.Year = year;
        this.Month = month;
        // The step and stamp duty are reset so that input from a previously opened period does not
        // carry over.
        this.Step = PeriodStep;
        this.StampDutyText = string.Empty;
        this.ErrorText = string.Empty;
        // Formats the first day of the month as the full month name and year in the current
        // culture.
        this.PeriodTitle = new DateOnly(year, month, 1)
            .ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        // The dialog is opened before the load is awaited, so it shows while IsBusy is true.
        this.IsOpen = true;

        await this.LoadAsync();
    }

    private async Task LoadAsync()
    {
        this.IsBusy = true;
        try
        {
            var draft = await fiscal.GetG50DraftAsync(this.Year, this.Month);
            this._draft = draft;
            this.Apply(draft);
        }
        catch (ApiException ex)
        {
            // On failure, all draft-derived state is cleared. This makes CanGenerate and CanGoNext
            // false and leaves no rows from an earlier period.
            this._draft = null;
            this.IsPeriodLocked = false;
            this.IsAlreadyGenerated = false;
            this.VatRows = [];
            this.PayrollRows = [];
            this.SummaryRows = [];
            this.TotalText = string.Empty;
            this.ErrorText = localization.Describe(ex);
            // This error code is still shown to the user through ErrorText but is not logged as a
            // warning.
            if (ex.ErrorCode != "ERR_M15_08")
            {
                this.LogLoadFailed(this.Year, this.Month, ex.ErrorCode);
            }
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Reporte le brouillon sur l'assistant : état de la période, bloc TVA (le chiffre d'affaires
    /// compris), bloc salaires, récapitulatif de toutes les rubriques et total dû.
    /// </summary>
    private void Apply(G50DraftDto draft)
    {
        this.Regime = draft.Regime;
        this.IsVatLiable = draft.IsVatLiable;
        this.IsPeriodLocked = draft.IsPeriodLocked;
        this.HasNoPayslip = draft.HasNoPayslip;
        // Any of these three statuses counts as already generated and blocks generation. Any other
        // status leaves the flag false.
        this.IsAlreadyGenerated = draft.ExistingStatus is DeclarationStatus.Generated
            or DeclarationStatus.Filed or DeclarationStatus.Paid;
        this.VatRows = [.. draft.Lines.Where(l => G50Rubrics.IsVatRubric(l.RubricCode)).Select(G50RubricRow.From)];
        this.PayrollRows = [.. draft.Lines
            .Where(l => l.RubricCode is G50Rubrics.GrossSalaries or G50Rubrics.IrgWithheld)
            .Select(G50RubricRow.From)];
        // The summary takes every line, so a line can appear both in a block and in the summary.
        this.SummaryRows = [.. draft.Lines.Select(G50RubricRow.From)];
        this.ErrorText = string.Empty;
        // Runs after _draft has been assigned, so the total uses the new draft.
        this.RefreshTotal();
    }

    private void RefreshTotal()
    {
        // Example: a TotalCts of 150000 plus stamp duty parsed as 2500 centimes formats 152500.
        var due = this._draft?.TotalCts ?? 0L;
        this.TotalText = MoneyFormat.FromCentimes(due + this.ParseStampDutyCts());
    }

    /// <summary>
    /// Text that does not parse gives 0, and negative amounts are clamped to 0. GenerateAsync sends
    /// this same value, so the shown total matches what is requested.
    /// </summary>
    private long ParseStampDutyCts() =>
        PaymentText.TryParseAmountCts(this.StampDutyText, out var cts) ? Math.Max(0L, cts) : 0L;

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        // The guard is repeated because the method can run without the command's CanExecute check.
        if (!this.CanGoNext())
        {
            return;
        }

        // When the draft is not VAT liable, the period step jumps from 1 to 3. Otherwise the step
        // advances by one.
        this.Step = this.Step == PeriodStep && !this.IsVatLiable ? PayrollStep : this.Step + 1;
    }

    private bool CanGoNext() => this.IsPeriodLocked && this.Step < SummaryStep;

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private void Previous()
    {
        if (!this.CanGoPrevious())
        {
            return;
        }

        // Mirrors Next: without VAT liability, the payroll step goes back from 3 to 1.
        this.Step = this.Step == PayrollStep && !this.IsVatLiable ? PeriodStep : this.Step - 1;
    }

    private bool CanGoPrevious() => this.Step > PeriodStep;

    [RelayCommand]
    private void RequestClosure() =>
        this.ClosureRequested?.Invoke(this, (this.Year, this.Month));

    [RelayCommand]
    private Task ReloadAsync() => this.LoadAsync();

    [RelayCommand]
    private async Task GenerateAsync()
    {
        // GenerateCommand declares no CanExecute, so the guard here is the only check.
        if (!this.CanGenerate)
        {
            return;
        }

        this.IsBusy = true;
        this.ErrorText = string.Empty;
        try
        {
            await fiscal.GenerateG50Async(new GenerateG50Request(this.Year, this.Month, this.ParseStampDutyCts()));
            this.LogGenerated(this.Year, this.Month);
            // The dialog closes and Generated is raised only after the API call returns. On
            // ApiException, the dialog stays open with the error text.
            this.IsOpen = false;
            this.Generated?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex)
        {
            this.ErrorText = localization.Describe(ex);
            this.LogGenerationRefused(this.Year, this.Month, ex.ErrorCode);
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => this.IsOpen = false;

    /// <summary>
    /// Event ids 6550 to 6552 separate a refused draft load, a successful generation and a refused
    /// generation.
    /// </summary>
    [LoggerMessage(EventId = 6550, Level = LogLevel.Warning,
        Message = "Brouillon G50 {Year}-{Month} refusé ({ErrorCode})")]
    private partial void LogLoadFailed(int year, int month, string errorCode);

    [LoggerMessage(EventId = 6551, Level = LogLevel.Information, Message = "G50 {Year}-{Month} générée depuis l'assistant")]
    private partial void LogGenerated(int year, int month);

    [LoggerMessage(EventId = 6552, Level = LogLevel.Warning,
        Message = "Génération G50 {Year}-{Month} refusée ({ErrorCode})")]
    private partial void LogGenerationRefused(int year, int month, string errorCode);
}
