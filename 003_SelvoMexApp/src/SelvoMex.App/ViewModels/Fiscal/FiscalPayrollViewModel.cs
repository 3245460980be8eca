/*
 * Backs a payroll screen that keeps a selected year, month and quarter and loads employees, that
 * month's payslips, a quarterly CNAS recap and a yearly DAS recap from IFiscalApiClient. Commands
 * validate a payslip, generate a recap, print a validated payslip or open the employee dialog.
 * Each successful mutating call ends with LoadAsync, so every collection is rebuilt from the API
 * rather than patched locally. Employee dialog saves and language changes also trigger a reload.
 * An ApiException becomes a localized ErrorText plus a warning log entry, and mutating commands do
 * nothing unless the current user is an accountant.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Espace Paie : feuilles du mois, validation comptable, CNAS/DAS et masse salariale. Gestionnaire
/// en lecture seule (les API API-07 renvoient 403 hors comptable/administrateur). Le calcul seul du
/// bulletin n'existe pas côté API : on valide, ce qui l'enregistre et le fige.
/// </summary>
public sealed partial class FiscalPayrollViewModel : ViewModelBase, IRecipient<LanguageChangedMessage>
{
    private readonly IFiscalApiClient _fiscal;
    private readonly LocalizationService _localization;
    private readonly ISessionService _session;
    private readonly IClock _clock;
    private readonly ILogger<FiscalPayrollViewModel> _logger;

    /// <summary>
    /// Quarter is always derived from Month as (Month - 1) / 3 + 1 wherever Month changes, so the
    /// CNAS recap and its title follow the displayed month.
    /// </summary>
    [ObservableProperty] private int _year;
    [ObservableProperty] private int _month;
    [ObservableProperty] private int _quarter;
    [ObservableProperty] private string _monthTitle = string.Empty;
    [ObservableProperty] private string _quarterTitle = string.Empty;
    [ObservableProperty] private string _yearText = string.Empty;
    /// <summary>
    /// These collections are replaced wholesale by LoadAsync rather than cleared and refilled, so
    /// bindings see a single property change per reload.
    /// </summary>
    [ObservableProperty] private ObservableCollection<EmployeeRow> _employees = new();
    [ObservableProperty] private ObservableCollection<PayslipRow> _payslips = new();
    [ObservableProperty] private ObservableCollection<SocialRecapRow> _cnasRows = new();
    [ObservableProperty] private ObservableCollection<SocialRecapRow> _dasRows = new();
    [ObservableProperty] private string _cnasTotalText = string.Empty;
    [ObservableProperty] private string _dasGrossText = string.Empty;
    [ObservableProperty] private string _missingNumbersText = string.Empty;
    [ObservableProperty] private bool _hasNoEmployee;
    [ObservableProperty] private string _errorText = string.Empty;

    public FiscalPayrollViewModel(
        IFiscalApiClient fiscal,
        EmployeeDialogViewModel employeeDialog,
        PrintPreviewViewModel printPreview,
        LocalizationService localization,
        ISessionService session,
        IClock clock,
        IMessenger messenger,
        ILogger<FiscalPayrollViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(employeeDialog);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(clock);

        _fiscal = fiscal;
        EmployeeDialog = employeeDialog;
        PrintPreview = printPreview;
        _localization = localization;
        _session = session;
        _clock = clock;
        _logger = logger;

        // Mois précédent : c'est celui dont les feuilles de paie s'établissent.
        var previous = new DateOnly(clock.Today.Year, clock.Today.Month, 1).AddMonths(-1);
        // Building the date from the first of the month makes AddMonths(-1) roll January back to
        // December of the previous year, so Year changes too.
        Year = previous.Year;
        Month = previous.Month;
        // Example: month 5 gives 4 / 3 = 1 with integer division, plus 1, so quarter 2; months 10
        // to 12 give quarter 4.
        Quarter = (previous.Month - 1) / 3 + 1;

        // Sauvegarde ou archivage d'un employé : la liste se recharge.
        employeeDialog.Saved += (_, _) => _ = LoadAsync();

        // The handler forwards to Receive, which reloads so that culture-dependent texts such as
        // MonthTitle and payslip row labels are rebuilt.
        messenger.Register<FiscalPayrollViewModel, LanguageChangedMessage>(this, (r, m) => r.Receive(m));
    }

    public EmployeeDialogViewModel EmployeeDialog { get; }
    public PrintPreviewViewModel PrintPreview { get; }

    /// <summary>Édition réservée au comptable ; gestionnaire en lecture seule.</summary>
    public bool CanEdit => _session.CurrentUser?.Role == UserRole.Accountant;

    public override Task OnNavigatedToAsync() => LoadAsync();

    /// <summary>
    /// The reload is started without awaiting; LoadAsync handles ApiException itself and resets
    /// IsBusy.
    /// </summary>
    public void Receive(LanguageChangedMessage message) => _ = LoadAsync();

    [RelayCommand]
    private Task PreviousMonthAsync() => ShiftMonthAsync(-1);

    [RelayCommand]
    private Task NextMonthAsync() => ShiftMonthAsync(1);

    private async Task ShiftMonthAsync(int direction)
    {
        // Shifting from the first of the month avoids invalid days, and DateOnly handles year
        // rollover: December plus one gives January of the next year.
        var shifted = new DateOnly(Year, Month, 1).AddMonths(direction);
        Year = shifted.Year;
        Month = shifted.Month;
        Quarter = (shifted.Month - 1) / 3 + 1;
        await LoadAsync();
    }

    [RelayCommand]
    private void CreateEmployee() => EmployeeDialog.OpenForCreate();

    [RelayCommand]
    private void EditEmployee(EmployeeRow? row)
    {
        if (row is not null)
        {
            EmployeeDialog.OpenForEdit(row.Dto);
        }
    }

    [RelayCommand]
    private async Task ValidatePayslipAsync(PayslipRow? row)
    {
        if (row is null || !CanEdit || row.IsValidated)
        {
            return; // bouton inactif sur une feuille déjà validée : l'API la refuserait aussi
        }

        ErrorText = string.Empty;
        try
        {
            // The payslip is identified by employee and the displayed Year and Month, not by
            // row.Id, and no cancellation token is passed.
            await _fiscal.ValidatePayslipAsync(new ValidatePayslipRequest(row.EmployeeId, Year, Month), default);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            // The refusal is logged with the employee concerned; LoadAsync is skipped, so the
            // lists keep their previous contents.
            LogRefused(row.EmployeeId, ex.ErrorCode);
        }
    }

    [RelayCommand]
    private Task GenerateCnasAsync() => GenerateRecapAsync(Quarter);

    /// <summary>
    /// A null quarter requests the DAS recap, which covers the whole year.
    /// </summary>
    [RelayCommand]
    private Task GenerateDasAsync() => GenerateRecapAsync(null);

    /// <summary>Émission d'un état CNAS/DAS ; la liste se recharge ensuite.</summary>
    private async Task GenerateRecapAsync(int? quarter)
    {
        if (!CanEdit)
        {
            return;
        }

        ErrorText = string.Empty;
        try
        {
            await _fiscal.GenerateSocialRecapAsync(new GenerateSocialRecapRequest(Year, quarter), default);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            // No single employee is involved here, so 0 is logged in place of an employee id.
            LogRefused(0, ex.ErrorCode);
        }
    }

    [RelayCommand]
    private async Task PrintPayslipAsync(PayslipRow? row)
    {
        if (row is null || !row.IsValidated)
        {
            return; // seul le bulletin validé est imprimable
        }
        // The print preview receives the payslip's own id; the two remaining arguments are left
        // null.
        await PrintPreview.OpenForEmissionAsync(DocumentType.Payslip, row.Id, null, null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // IsBusy is reset in the finally block, so it also clears after an ApiException.
        IsBusy = true;
        ErrorText = string.Empty;
        try
        {
            // MonthTitle uses the current culture, which is why a language change calls for a
            // reload; YearText and QuarterTitle use the invariant culture with a four-digit year,
            // giving a title such as the year followed by "-Q3".
            MonthTitle = new DateOnly(Year, Month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            YearText = Year.ToString("0000", CultureInfo.InvariantCulture);
            QuarterTitle = string.Create(
                CultureInfo.InvariantCulture, $"{Year:0000}-Q{Quarter}");

            // Inactive employees are included, so archived staff still appear in the list.
            var employeeDtos = await _fiscal.GetEmployeesAsync(includeInactive: true);
            var employeeRows = new ObservableCollection<EmployeeRow>();
            foreach (var employee in employeeDtos.Select(EmployeeRow.From))
            {
                employeeRows.Add(employee);
            }
            Employees = employeeRows;
            // The empty-list flag is computed after Employees is assigned so it matches what the
            // view shows.
            HasNoEmployee = Employees.Count == 0;

            var payslipDtos = await _fiscal.GetPayslipsAsync(Year, Month);
            var payslipRows = new ObservableCollection<PayslipRow>();
            foreach (var payslip in payslipDtos.Select(p => PayslipRow.From(p, _localization)))
            {
                payslipRows.Add(payslip);
            }
            Payslips = payslipRows;

            // CNAS du trimestre affiché, DAS de l'année entière.
            var cnas = await _fiscal.GetSocialRecapAsync(Year, Quarter);
            var cnasRows = new ObservableCollection<SocialRecapRow>();
            foreach (var line in cnas.Lines.Select(SocialRecapRow.From))
            {
                cnasRows.Add(line);
            }
            CnasRows = cnasRows;
            // Amounts arrive in centimes and are formatted only for display.
            CnasTotalText = MoneyFormat.FromCentimes(cnas.TotalDueCts);

            var das = await _fiscal.GetSocialRecapAsync(Year, null);
            var dasRows = new ObservableCollection<SocialRecapRow>();
            foreach (var line in das.Lines.Select(SocialRecapRow.From))
            {
                dasRows.Add(line);
            }
            DasRows = dasRows;
            DasGrossText = MoneyFormat.FromCentimes(das.GrossCts);

            // The missing social-number warning comes only from the yearly DAS recap; zero
            // produces an empty string so the warning shows no text.
            MissingNumbersText = das.MissingSocialNumberCount == 0
                ? string.Empty
                : _localization.GetFormattedString("Fiscal_Payroll_MissingNumbers", das.MissingSocialNumberCount);
        }
        catch (ApiException ex)
        {
            ErrorText = _localization.Describe(ex);
            LogRefused(0, ex.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Source-generated logging method shared by all refusal paths under event id 6570.
    /// </summary>
    [LoggerMessage(EventId = 6570, Level = LogLevel.Warning,
        Message = "Paie refusée (employé {EmployeeId}) : {ErrorCode}")]
    private partial void LogRefused(int employeeId, string errorCode);
}
