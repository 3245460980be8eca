using System;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Shell;
using SelvoMex.App.Views.Appointments;
using SelvoMex.App.Views.Dashboard;
using SelvoMex.App.Views.Expenses;
using SelvoMex.App.Views.Fiscal;
using SelvoMex.App.Views.Laboratory;
using SelvoMex.App.Views.Patients;
using SelvoMex.App.Views.Prescriptions;
using SelvoMex.App.Views.Reminders;
using SelvoMex.App.Views.Reports;
using SelvoMex.App.Views.Revenues;
using SelvoMex.App.Views.Settings;
using SelvoMex.App.Views.Sms;
using SelvoMex.App.Views.Stock;
using SelvoMex.App.Views.WaitingRoom;
using Wpf.Ui.Abstractions;

namespace SelvoMex.App.Views.Shell;

public partial class ShellWindow : Window
{
    /// <summary>
    /// Static so the XAML can reference it. The command carries no logic of its own; whichever
    /// CommandBinding handles it decides what runs.
    /// </summary>
    public static readonly RoutedUICommand FocusSearchCommand = new("FocusSearchCommand", nameof(FocusSearchCommand), typeof(ShellWindow));

    private readonly SmsComposeRequestStore _smsComposeRequests;
    private readonly ReportRequestStore _reportRequests;

    public ShellWindow(
        ShellViewModel viewModel,
        INavigationViewPageProvider pageProvider,
        IMessenger messenger,
        SmsComposeRequestStore smsComposeRequests,
        ReportRequestStore reportRequests)
    {
        // These checks run before any field is assigned, so a null dependency fails before
        // InitializeComponent builds the visual tree.
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(smsComposeRequests);
        ArgumentNullException.ThrowIfNull(reportRequests);
        _smsComposeRequests = smsComposeRequests;
        _reportRequests = reportRequests;

        // Set before InitializeComponent so the shell's bindings find the view model immediately.
        DataContext = viewModel;
        InitializeComponent();

        // A constructor can't await, so the licence refresh runs while the window finishes
        // building. The returned task is discarded.
        _ = viewModel.RefreshLicenseAsync();

        // This must run before any Navigate call, including the one from the Loaded handler, or no
        // page can be resolved.
        RootNavigation.SetPageProviderService(pageProvider);

        // Land on the dashboard. Wpf.Ui 3.0's NavigationFooter has
        // been known to not fire SelectionChanged on the very first
        // pass, which leaves the home page blank — navigate ourselves
        // once the window is up to make the dashboard deterministic.
        Loaded += OnLoadedNavigateHome;

        // Cross-module navigation via the shared messenger.
        // Producer VMs send a message; this window subscribes once and
        // dispatches into the WpfUi NavigationView. Decoupled so
        // producer view models don't take a reference to the
        // shell or the page-provider service.
        messenger.Register<ShellWindow, PatientNavigationMessage>(this, static (window, message) =>
            window.NavigateToPatientScreen(message));

        // Open the Prescriptions page (either the list or directly
        // the editor).
        messenger.Register<ShellWindow, PrescriptionNavigationMessage>(this, static (window, message) =>
            window.NavigateToPrescriptionScreen(message));

        // Deep-link to the Laboratory page. The shell doesn't care
        // about a specific work-order id; it just navigates to the
        // module.
        messenger.Register<ShellWindow, WorkOrderNavigationMessage>(this, static (window, _) =>
            window.NavigateToLaboratoryScreen());

        // Reminder → resolve LinkedEntityType to the matching
        // module page.
        messenger.Register<ShellWindow, ReminderNavigationMessage>(this, static (window, message) =>
            window.NavigateToReminderSource(message));

        // Dashboard "voir tout" shortcut on the active-reminders
        // widget: jump to the Rappels page directly.
        messenger.Register<ShellWindow, RemindersNavigationMessage>(this, static (window, _) =>
            window.NavigateToRemindersScreen());

        // A one-off compose flow for a specific patient + template.
        // Stage the request through SmsComposeRequestStore, then
        // navigate to the SMS module which consumes it on OnNavigatedToAsync.
        messenger.Register<ShellWindow, ComposeSmsMessage>(this, static (window, message) =>
            window.NavigateToComposeSms(message));

        // Dashboard KPI tiles and welcome-queue rows ask the shell to
        // open a specific module list.
        messenger.Register<ShellWindow, DashboardNavigationMessage>(this, static (window, message) =>
            window.NavigateToDashboardTarget(message));

        // Licence entry: open Paramètres.
        messenger.Register<ShellWindow, ShowLicenseScreenMessage>(this, static (window, _) =>
            window.NavigateToLicenseScreen());

        // Activité → Rapports page. Navigate() with the typed Page
        // also selects the matching nav entry.
        messenger.Register<ShellWindow, ShowActMixReportMessage>(this, static (window, _) =>
            window.NavigateToReportsScreen());

        // Jump to a specific fiscal list.
        messenger.Register<ShellWindow, FiscalNavigationMessage>(this, static (window, message) =>
            window.NavigateToFiscalTarget(message));

        // Open the fiscal module.
        messenger.Register<ShellWindow, ShowFiscalMessage>(this, static (window, _) =>
            window.NavigateToFiscalScreen());

    }

    private void OnLoadedNavigateHome(object sender, RoutedEventArgs e)
    {
        // Unhooked first because Loaded can fire again if the window is re-added to a tree. Home
        // navigation happens only on the first load.
        Loaded -= OnLoadedNavigateHome;
        RootNavigation.Navigate(typeof(DashboardView));
    }

    private void NavigateToPatientScreen(PatientNavigationMessage message)
    {
        // A null PatientId opens the list and any id opens the detail page. Only the page type is
        // chosen here; the id is not handed to Navigate.
        Type pageType = message.PatientId is null ? typeof(PatientsView) : typeof(PatientDetailView);
        RootNavigation.Navigate(pageType);
    }

    private void NavigateToPrescriptionScreen(PrescriptionNavigationMessage message)
    {
        // Only the page type is chosen here; the message carries nothing else into Navigate.
        Type pageType = message.IsEditor ? typeof(PrescriptionEditorView) : typeof(PrescriptionsView);
        RootNavigation.Navigate(pageType);
    }

    private void NavigateToLaboratoryScreen()
    {
        RootNavigation.Navigate(typeof(LaboratoryView));
    }

    private void NavigateToFiscalScreen()
    {
        RootNavigation.Navigate(typeof(FiscalView));
    }

    private void NavigateToReminderSource(ReminderNavigationMessage message)
    {
        // String-tag matching keeps ShellWindow from learning about
        // every module's domain types.
        Type? pageType = message.LinkedEntityType switch
        {
            "WorkOrder"               => typeof(LaboratoryView),
            "StockItem"               => typeof(StockView),
            "RecurringExpenseTemplate" => typeof(ExpensesView),
            "Appointment"             => typeof(AppointmentsView),
            _                         => null,
        };
        // Unknown or null tags are ignored without navigating. The match is exact and
        // case-sensitive, so "workorder" finds nothing.
        if (pageType is null)
        {
            return;
        }

        RootNavigation.Navigate(pageType);
    }

    private void NavigateToRemindersScreen()
    {
        RootNavigation.Navigate(typeof(RemindersView));
    }

    private void NavigateToLicenseScreen()
    {
        // This lands on the Settings page as a whole; no licence section is selected from here.
        RootNavigation.Navigate(typeof(SettingsView));
    }

    private void NavigateToComposeSms(ComposeSmsMessage message)
    {
        // Staging must precede Navigate. Reversed, SmsView's OnNavigatedToAsync would run before
        // the request exists.
        _smsComposeRequests.Set(message.PatientId, message.TemplateCode);

        RootNavigation.Navigate(typeof(SmsView));
    }

    private void NavigateToDashboardTarget(DashboardNavigationMessage message)
    {
        // RevenuesView backs both Debtors here and Payments in the fiscal targets.
        Type? pageType = message.Target switch
        {
            DashboardTarget.Patients     => typeof(PatientsView),
            DashboardTarget.WaitingRoom  => typeof(WaitingRoomView),
            DashboardTarget.Agenda       => typeof(AppointmentsView),
            // Debtors sit under Recettes on the sidebar.
            DashboardTarget.Debtors      => typeof(RevenuesView),
            _                            => null
        };
        // An unmapped target, such as a newly added enum value, is dropped without navigation.
        if (pageType is null)
        {
            return;
        }

        RootNavigation.Navigate(pageType);
    }

    private void NavigateToReportsScreen()
    {
        RootNavigation.Navigate(typeof(ReportsView));
    }

    private void NavigateToFiscalTarget(FiscalNavigationMessage message)
    {
        // Payments maps to RevenuesView, the same page the dashboard's Debtors target opens.
        Type? pageType = message.Target switch
        {
            FiscalTarget.Expenses => typeof(ExpensesView),
            FiscalTarget.Payments => typeof(RevenuesView),
            _                     => null
        };
        // An unmapped fiscal target leaves the current page in place.
        if (pageType is null)
        {
            return;
        }

        RootNavigation.Navigate(pageType);
    }

    private void OnFocusSearchExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // Focus comes first, then SelectAll, so the next keystroke replaces the previous query
        // instead of appending to it.
        TopbarSearchBox.Focus();
        TopbarSearchBox.SelectAll();
    }
}
