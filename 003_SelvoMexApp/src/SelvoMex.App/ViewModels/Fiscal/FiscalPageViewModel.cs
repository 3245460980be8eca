/*
 * Holds the fiscal area's ten tab view models in one page and wires behaviour that crosses tabs. A
 * closure request from the declarations wizard opens the revenue journal's closure dialog for that
 * year and month, and closing that dialog reloads the wizard if it is still open. A dashboard
 * section request switches the selected tab. Navigation into and out of the page is passed to
 * every child at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.App.ViewModels.Common;

namespace SelvoMex.App.ViewModels.Fiscal;

public sealed partial class FiscalPageViewModel : ViewModelBase
{
    /// <summary>
    /// Tab position of the page, changed by dashboard section requests through IndexOf.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    public FiscalPageViewModel(
        FiscalDashboardViewModel dashboard,
        FiscalExportsViewModel exports,
        FiscalRevenueJournalViewModel revenueJournal,
        FiscalExpensesViewModel expenses,
        FiscalCalendarViewModel calendar,
        FiscalDeclarationsViewModel declarations,
        FiscalPayrollViewModel payroll,
        FiscalAnnualViewModel annual,
        FiscalParametersViewModel parameters,
        FiscalProfileViewModel profile)
    {
        // These two are dereferenced right away to wire the closure handlers, so a null fails here
        // with the parameter's name.
        ArgumentNullException.ThrowIfNull(declarations);
        ArgumentNullException.ThrowIfNull(revenueJournal);

        Dashboard = dashboard;
        Exports = exports;
        RevenueJournal = revenueJournal;
        Expenses = expenses;
        Calendar = calendar;
        Declarations = declarations;
        Payroll = payroll;
        Annual = annual;
        Parameters = parameters;
        Profile = profile;

        declarations.Wizard.ClosureRequested += async (_, period) =>
            await revenueJournal.ClosureDialog.OpenAsync(period.Year, period.Month);

        // An open wizard runs its reload command after the dialog closes; a closed wizard is left
        // alone.
        revenueJournal.ClosureDialog.Closed += async (_, _) =>
        {
            if (declarations.Wizard.IsOpen)
                await declarations.Wizard.ReloadCommand.ExecuteAsync(null);
        };

        dashboard.SectionRequested += (_, section) => SelectedTabIndex = IndexOf(section);
    }

    /// <summary>
    /// Section to tab position, so these numbers must match the view's tab order; Annual gives 6,
    /// and any section not listed gives 0.
    /// </summary>
    private static int IndexOf(FiscalSection section) => section switch
    {
        FiscalSection.RevenueJournal => 1,
        FiscalSection.Expenses => 2,
        FiscalSection.Calendar => 3,
        FiscalSection.Declarations => 4,
        FiscalSection.Annual => 6,
        _ => 0,
    };

    public FiscalDashboardViewModel Dashboard { get; }

    public FiscalExportsViewModel Exports { get; }

    public FiscalRevenueJournalViewModel RevenueJournal { get; }

    public FiscalExpensesViewModel Expenses { get; }

    public FiscalCalendarViewModel Calendar { get; }

    public FiscalDeclarationsViewModel Declarations { get; }

    public FiscalPayrollViewModel Payroll { get; }

    public FiscalAnnualViewModel Annual { get; }

    public FiscalParametersViewModel Parameters { get; }

    public FiscalProfileViewModel Profile { get; }

    /// <summary>
    /// Starts all ten hooks concurrently; the task completes when all finish and faults if any
    /// child faults.
    /// </summary>
    public override Task OnNavigatedToAsync()
        => Task.WhenAll(
            Dashboard.OnNavigatedToAsync(),
            Exports.OnNavigatedToAsync(),
            RevenueJournal.OnNavigatedToAsync(),
            Expenses.OnNavigatedToAsync(),
            Calendar.OnNavigatedToAsync(),
            Declarations.OnNavigatedToAsync(),
            Payroll.OnNavigatedToAsync(),
            Annual.OnNavigatedToAsync(),
            Parameters.OnNavigatedToAsync(),
            Profile.OnNavigatedToAsync());

    /// <summary>
    /// Same fan-out when leaving; one failing child does not stop the others from running.
    /// </summary>
    public override Task OnNavigatedFromAsync()
        => Task.WhenAll(
            Dashboard.OnNavigatedFromAsync(),
            Exports.OnNavigatedFromAsync(),
            RevenueJournal.OnNavigatedFromAsync(),
            Expenses.OnNavigatedFromAsync(),
            Calendar.OnNavigatedFromAsync(),
            Declarations.OnNavigatedFromAsync(),
            Payroll.OnNavigatedFromAsync(),
            Annual.OnNavigatedFromAsync(),
            Parameters.OnNavigatedFromAsync(),
            Profile.OnNavigatedFromAsync());
}
