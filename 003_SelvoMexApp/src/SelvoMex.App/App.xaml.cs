/*
 * Bootstraps the WPF desktop client. Startup loads or creates a per-workstation settings file
 * under the user's local application data folder and builds a .NET generic host that reads that
 * file as configuration. It then points Serilog at a daily rolling log file, registers API
 * clients, view models, views, windows and background services for dependency injection, and
 * starts the host. Last, it initializes theme and language and asks the navigation service for the
 * login screen. Shutdown reverses this: it unhooks the dispatcher handler, stops and disposes the
 * host within a three-second budget, and then flushes the static logger, which the startup and
 * shutdown log calls also write to.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Wpf.Ui.Abstractions;
using SelvoMex.Domain.Abstractions;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Realtime;
using SelvoMex.App.Services.Api;
using SelvoMex.App.ViewModels.Dashboard;
using SelvoMex.App.ViewModels.Security;
using SelvoMex.App.ViewModels.Settings;
using SelvoMex.App.ViewModels.Patients;
using SelvoMex.App.ViewModels.Appointments;
using SelvoMex.App.ViewModels.WaitingRoom;
using SelvoMex.App.ViewModels.Billing;
using SelvoMex.App.ViewModels.Fiscal;
using SelvoMex.App.ViewModels.Payments;
using SelvoMex.App.ViewModels.Prescriptions;
using SelvoMex.App.ViewModels.Documents;
using SelvoMex.App.ViewModels.Imaging;
using SelvoMex.App.ViewModels.Revenues;
using SelvoMex.App.ViewModels.Expenses;
using SelvoMex.App.ViewModels.WorkOrders;
using SelvoMex.App.ViewModels.Stock;
using SelvoMex.App.ViewModels.Reminders;
using SelvoMex.App.ViewModels.Sms;
using SelvoMex.App.ViewModels.Reports;
using SelvoMex.App.ViewModels.Backups;
using SelvoMex.App.ViewModels.Login;
using SelvoMex.App.ViewModels.Lock;
using SelvoMex.App.ViewModels.Shell;
using SelvoMex.App.Views.Display;
using SelvoMex.App.ViewModels.Display;
using SelvoMex.App.Views.Login;
using SelvoMex.App.Views.Appointments;
using SelvoMex.App.Views.Dashboard;
using SelvoMex.App.Views.Fiscal;
using SelvoMex.App.Views.Laboratory;
using SelvoMex.App.Views.Patients;
using SelvoMex.App.Views.Prescriptions;
using SelvoMex.App.Views.Reminders;
using SelvoMex.App.Views.Sms;
using SelvoMex.App.Views.Reports;
using SelvoMex.App.Views.Revenues;
using SelvoMex.App.Views.Expenses;
using SelvoMex.App.Views.Settings;
using SelvoMex.App.Views.Shell;
using SelvoMex.App.Views.Stock;
using SelvoMex.App.Views.WaitingRoom;
using SelvoMex.App.Services.Navigation;

namespace SelvoMex.App;

/// <summary>
/// Cycle de vie de l'application & host DI (D-03 : générique ; D-07 : fichier de poste).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until Build in OnStartup and reset to null in OnExit, which skips host shutdown
    /// whenever it is null.
    /// </summary>
    private IHost? _host;

    /// <summary>
    /// The steps run in a fixed order: configuration and logging exist before the host is built,
    /// the host is started before any service is resolved, and theme and language are applied
    /// before the first window appears.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs the base handler first so the Startup event is raised before any host work begins.
        base.OnStartup(e);

        // 1) Poste : charger ou créer le fichier de poste (D-07).
        var localAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvoMex");
        // The returned path becomes the host's required configuration source, and the workstation
        // id is stamped on every log event and on the startup message below.
        var (settingsPath, workstationId) = WorkstationBootstrapper.EnsureWorkstationFile(localAppData);

        // 2) Host .NET générique (D-03) : DI + configuration + logging.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = e.Args,
        });

        // With optional set to false, a missing workstation file throws instead of starting with
        // empty settings. reloadOnChange is false, so edits to the file during a session are not
        // seen until the next launch.
        builder.Configuration.AddJsonFile(settingsPath, optional: false, reloadOnChange: false);

        // Sets the static Log.Logger before AddSerilog, which has no logger argument here and so
        // routes Microsoft.Extensions.Logging output to that same static logger. The configuration
        // passed in already contains the workstation file, so a Serilog:MinimumLevel entry there
        // sets the level.
        ConfigureSerilog(builder.Configuration, localAppData, workstationId);
        builder.Services.AddSerilog();

        // Only registers types; nothing is constructed until the host is built and services are
        // resolved.
        ConfigureServices(builder.Services);

        _host = builder.Build();
        // Start blocks until every hosted service registered in ConfigureServices has run its
        // start logic, so those background services are already running before the UI is shown.
        _host.Start();

        // 3) Erreurs globales WPF journalisées (ERR_SYS_01, D-23).
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // 4) TECH-9 : directionnalité selon la culture.
        SelvoMex.App.Behaviors.FlowDirectionBehavior.RegisterForPages();

        // 5) matrix-tech-01 (TECH-2) : thème et langue enregistrés.
        var theme = _host.Services.GetRequiredService<ThemeService>();
        // Both services are singletons, so the instances initialized here are the same ones every
        // later consumer receives.
        var localization = _host.Services.GetRequiredService<LocalizationService>();
        theme.Initialize();
        localization.Initialize();

        // 6) Écran d'entrée.
        var navigation = _host.Services.GetRequiredService<IAppNavigationService>();
        // The login window is resolved and shown through the navigation service rather than
        // created here, so its dependencies come from the container.
        navigation.ShowLogin();

        // WorkstationId is written as a structured property in addition to the enricher value set
        // in ConfigureSerilog.
        Log.Information("SelvoMex demarre (poste {WorkstationId})", workstationId);
    }

    /// <summary>
    /// Tears down in the reverse order of startup. The static logger is closed last so that
    /// messages written while the host stops still reach the file.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // Detached first so that exceptions raised during shutdown are not passed to the handler.
        DispatcherUnhandledException -= OnDispatcherUnhandledException;

        if (_host is not null)
        {
            // Waits at most three seconds for hosted services to stop. GetAwaiter().GetResult()
            // blocks the UI thread until then and rethrows any failure directly rather than
            // wrapped in an AggregateException.
            _host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            _host.Dispose();
            _host = null;
        }

        // Still works after the host is disposed because it writes through the static logger, not
        // the host's logging services.
        Log.Information("SelvoMex arrete");
        // Flushes buffered events to the file and disposes the sink. Log calls after this point
        // are not written to that file.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Builds the process-wide static logger. The file sink writes under a Logs subfolder of the
    /// workstation data folder, which is created if absent.
    /// </summary>
    private static void ConfigureSerilog(IConfiguration configuration, string localAppDataDirectory, Guid workstationId)
    {
        var logDirectory = Path.Combine(localAppDataDirectory, "Logs");
        Directory.CreateDirectory(logDirectory);

        // Parses the configured level case-insensitively, so "debug" or "Debug" both give Debug. A
        // missing key (null) or an unrecognized word falls back to Information.
        var minimumLevel = Enum.TryParse<Serilog.Events.LogEventLevel>(
            configuration["Serilog:MinimumLevel"], ignoreCase: true, out var parsed)
            ? parsed
            : Serilog.Events.LogEventLevel.Information;

        // With a daily rolling interval, Serilog inserts the day's date before the extension of
        // "app-.log", so each day gets its own file. 1024L * 1024 * 1024 is 1,073,741,824 bytes
        // per file. Because rollOnFileSizeLimit is not set, a day's file stops accepting events
        // once it reaches that size. Only the 31 most recent files are kept. The invariant culture
        // keeps timestamp and number formatting the same whatever the UI language.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(minimumLevel)
            .Enrich.FromLogContext()
            .Enrich.WithProperty("WorkstationId", workstationId)
            .WriteTo.File(
                path: Path.Combine(logDirectory, "app-.log"),
                formatProvider: CultureInfo.InvariantCulture,
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024L * 1024 * 1024, // 1 Go / fichier
                retainedFileCountLimit: 31,
                encoding: Encoding.UTF8,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    /// <summary>
    /// Lifetimes follow one pattern with a few exceptions. API clients, stores, navigation and
    /// audio services are singletons shared by all windows. Most view models, views and windows are
    /// transient, so each resolution yields a fresh instance with no state left from earlier use.
    /// </summary>
    private static void ConfigureServices(IServiceCollection services)
    {
        // Registered behind IClock so consumers get the current time from the container rather
        // than reading the system clock themselves.
        services.AddSingleton<IClock, SystemClock>();
        
        // Registers the shared WeakReferenceMessenger.Default instance, so code that resolves
        // IMessenger and code that uses Default directly exchange messages on one messenger. Its
        // weak references let recipients be collected without explicit unregistration.
        services.AddSingleton<CommunityToolkit.Mvvm.Messaging.IMessenger>(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default);
        services.AddSingleton<UiSettingsStore>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<LocalizationService>();
        
        // FC-KIT-01 : contexte du poste et outils de développement.
        services.AddSingleton<WorkstationContext>();
        services.AddSingleton<DevToolsContext>();

        // One session object for the whole process, so every consumer sees the same session state.
        services.AddSingleton<ISessionService, SessionService>();
        
        // Registered as its concrete type, so it can be resolved directly as well as injected into
        // other registered services.
        services.AddSingleton<SelvoMex.App.Services.Api.ApiClient>();
        services.AddSingleton<SelvoMex.App.Services.Api.IAuthApiClient, SelvoMex.App.Services.Api.AuthApiClient>();
        services.AddSingleton<SelvoMex.App.Services.Api.IDashboardApiClient, SelvoMex.App.Services.Api.DashboardApiClient>();

        // D-23/D-24 : santé, sauvegardes, restauration, purge TTL.
        services.AddSingleton<ISystemApiClient, SystemApiClient>();
        services.AddSingleton<IBackupsApiClient, BackupsApiClient>();
        services.AddTransient<BackupsSettingsViewModel>();
        services.AddTransient<RestoreWizardViewModel>();

        // D-23 : utilisateurs, invitations, rôles (vérification serveur 403).
        services.AddSingleton<IUsersApiClient, UsersApiClient>();
        services.AddTransient<UsersViewModel>();
        services.AddTransient<UserDialogViewModel>();
        services.AddTransient<PractitionerDialogViewModel>();
        services.AddTransient<AuditLogViewModel>();
        services.AddSingleton<ISettingsApiClient, SettingsApiClient>();
        services.AddSingleton<IFiscalApiClient, FiscalApiClient>();
        services.AddSingleton<IFilePickerService, FilePickerService>();
        services.AddSingleton<IDocumentsApiClient, DocumentsApiClient>();
        services.AddSingleton<Services.Printing.IDocumentPreviewRenderer, Services.Printing.DocumentPreviewRenderer>();
        services.AddSingleton<Services.Printing.IDocumentPrintService, Services.Printing.DocumentPrintService>();
        services.AddTransient<CabinetIdentityViewModel>();
        services.AddTransient<SettingsHubViewModel>();
        services.AddTransient<AppearanceViewModel>();
        services.AddTransient<RemindersSettingsViewModel>();
        services.AddTransient<SequencesViewModel>();
        services.AddTransient<CatalogViewModel>();
        services.AddTransient<DentalActDialogViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<WorkstationViewModel>();
        services.AddTransient<FreshStartViewModel>();
        services.AddTransient<FiscalProfileViewModel>();
        services.AddTransient<FiscalPageViewModel>();
        services.AddTransient<FiscalRevenueJournalViewModel>();
        services.AddTransient<FiscalExpensesViewModel>();
        services.AddTransient<MonthClosureDialogViewModel>();
        services.AddTransient<FixedAssetDialogViewModel>();
        services.AddTransient<FiscalCalendarViewModel>();
        services.AddTransient<FiscalEventDialogViewModel>();
        services.AddTransient<FiscalDeclarationsViewModel>();
        services.AddTransient<G50WizardViewModel>();
        services.AddTransient<FiscalPayrollViewModel>();
        services.AddTransient<EmployeeDialogViewModel>();
        services.AddTransient<FiscalAnnualViewModel>();
        services.AddTransient<FiscalParametersViewModel>();
        services.AddTransient<FiscalDashboardViewModel>();
        services.AddTransient<FiscalExportsViewModel>();
        services.AddSingleton<SelvoMex.App.Services.Api.IPatientsApiClient, SelvoMex.App.Services.Api.PatientsApiClient>();
        services.AddTransient<PatientsViewModel>();
        services.AddTransient<PatientDialogViewModel>();
        services.AddTransient<PatientDetailViewModel>();
        services.AddTransient<ConsultationDialogViewModel>();
        services.AddTransient<OdontogramViewModel>();
        services.AddTransient<TreatmentPlanViewModel>();

        // Agenda
        services.AddSingleton<IAppointmentsApiClient, AppointmentsApiClient>();
        services.AddTransient<AppointmentDialogViewModel>();
        services.AddTransient<AppointmentsListViewModel>();
        services.AddTransient<AgendaViewModel>();

        // File d'attente
        services.AddSingleton<IWaitingQueueApiClient, WaitingQueueApiClient>();
        // Unlike its sibling view models, this dialog view model is a singleton: every resolution
        // returns the same instance, including any state left from its previous use.
        services.AddSingleton<WaitingRoomAddDialogViewModel>();
        services.AddTransient<WaitingRoomViewModel>();


        // Ordonnances
        services.AddSingleton<IPrescriptionsApiClient, PrescriptionsApiClient>();
        services.AddSingleton<IPrescriptionNavigationService, PrescriptionNavigationService>();
        services.AddTransient<PrintPreviewViewModel>();
        services.AddTransient<DocumentEmissionViewModel>();
        services.AddSingleton<IBillingApiClient, BillingApiClient>();
        services.AddTransient<CreateInvoiceViewModel>();
        
        services.AddSingleton<IPaymentsApiClient, PaymentsApiClient>();
        
        // Recettes
        services.AddSingleton<IRevenuesApiClient, RevenuesApiClient>();
        
        // Dépenses
        services.AddSingleton<IExpensesApiClient, ExpensesApiClient>();
        
        // Bons de travail
        services.AddSingleton<IWorkOrdersApiClient, WorkOrdersApiClient>();

        // Stock
        services.AddSingleton<IStockApiClient, StockApiClient>();
        
        services.AddSingleton<IImagesApiClient, ImagesApiClient>();
        services.AddSingleton<IRemindersApiClient, RemindersApiClient>();
        services.AddSingleton<ISmsApiClient, SmsApiClient>();
        services.AddSingleton<IReportsApiClient, ReportsApiClient>();
        // These stores are singletons, so a component that writes a request and a later-resolved
        // component that reads it work on the same instance.
        services.AddSingleton<SmsComposeRequestStore>();
        services.AddSingleton<ReportRequestStore>();
        services.AddSingleton<NewPatientRequestStore>();
        
        // Recettes
        services.AddTransient<RevenuesPageViewModel>();
        services.AddTransient<RevenueJournalViewModel>();
        services.AddTransient<CashClosureWizardViewModel>();
        services.AddTransient<ManualEntryDialogViewModel>();

        // Dépenses
        services.AddTransient<ExpensesPageViewModel>();
        services.AddTransient<ExpenseJournalViewModel>();
        services.AddTransient<ExpenseDialogViewModel>();
        services.AddTransient<ExpenseSettingsViewModel>();

        // Bons de travail
        services.AddTransient<WorkOrdersPageViewModel>();
        services.AddTransient<WorkOrderListViewModel>();
        services.AddTransient<WorkOrderDialogViewModel>();
        services.AddTransient<LaboratorySettingsViewModel>();

        // Stock
        services.AddTransient<StockPageViewModel>();
        services.AddTransient<StockListViewModel>();
        services.AddTransient<StockItemDialogViewModel>();
        services.AddTransient<StockMovementDialogViewModel>();
        services.AddTransient<StockTakeWizardViewModel>();
        services.AddTransient<StockReportViewModel>();


        services.AddTransient<CollectPaymentViewModel>();
        services.AddTransient<PatientReceivableViewModel>();

        // Imagerie & odontogramme
        services.AddTransient<ImageCanvasViewModel>();
        services.AddTransient<PatientImagingViewModel>();
        services.AddTransient<ImageImportViewModel>();
        services.AddTransient<ImageViewerViewModel>();
        services.AddTransient<ImageComparisonViewModel>();
        
        // Créances
        services.AddTransient<DebtorsViewModel>();
        
        // A single instance for the application's lifetime, so any state it holds is not lost when
        // a view is closed and reopened.
        services.AddSingleton<NotificationCenterViewModel>();

        // Rappels & messages
        services.AddTransient<RemindersPageViewModel>();
        services.AddTransient<ReminderListViewModel>();
        services.AddTransient<ReminderDialogViewModel>();
        
        // Robot SMS & rappels (modèles, file, journal)
        services.AddTransient<SmsPageViewModel>();
        services.AddTransient<SmsJournalViewModel>();
        services.AddTransient<SmsDialogViewModel>();
        services.AddTransient<SmsTemplatesViewModel>();

        // Bilans & statistiques visuelles
        services.AddTransient<ReportsPageViewModel>();
        services.AddTransient<ReportsHubViewModel>();
        services.AddTransient<RevenueReportViewModel>();
        services.AddTransient<ExpenseReportViewModel>();
        services.AddTransient<ProfitReportViewModel>();
        services.AddTransient<NewPatientsReportViewModel>();
        services.AddTransient<ActMixReportViewModel>();
        services.AddTransient<NoShowReportViewModel>();
        services.AddTransient<TopActsReportViewModel>();
        services.AddTransient<ReceivablesReportViewModel>();
        services.AddTransient<LabActivityReportViewModel>();
        services.AddTransient<StockUsageReportViewModel>();
        
        // Prescription ViewModels
        services.AddTransient<MedicationSearchViewModel>();
        services.AddTransient<DoseCalculatorViewModel>();
        services.AddTransient<PosologyKeypadViewModel>();
        services.AddTransient<MedicationDialogViewModel>();
        services.AddTransient<PrescriptionTemplateDialogViewModel>();
        services.AddTransient<PrescriptionEditorViewModel>();
        services.AddTransient<PrescriptionsViewModel>();
        // The editor view is itself resolved from the container, so its constructor dependencies
        // are injected.
        services.AddTransient<Views.Prescriptions.PrescriptionEditorView>();

        // Jingle et sonnerie d'appel.
        services.AddSingleton<Services.Audio.ICallChimeService, Services.Audio.CallChimeService>();
        // Annonces vocales des appels entrants.
        services.AddSingleton<Services.Audio.ICallAnnouncerService, Services.Audio.CallAnnouncerService>();
        // A singleton, like the chime and announcer services registered above, so all consumers
        // share one instance.
        services.AddSingleton<SelvoMex.App.ViewModels.Shell.CallBannerViewModel>();

        services.AddTransient<PatientsView>();
        services.AddTransient<PatientDetailView>();

        // CORE-01 / matrix-tech-01 (onglets navigables & DI)
        services.AddSingleton<IAppNavigationService, AppNavigationService>();
        // Lets the WPF-UI navigation control obtain page instances from this container instead of
        // constructing them itself.
        services.AddSingleton<INavigationViewPageProvider, NavigationViewPageProvider>();
        services.AddSingleton<IPatientNavigationService, PatientNavigationService>();
        services.AddSingleton<IWorkOrderNavigationService, WorkOrderNavigationService>();
        services.AddSingleton<IReminderNavigationService, ReminderNavigationService>();

        // Temps réel SignalR — pousse les événements métier vers l'UI.
        services.AddHostedService<SignalRClientService>();

        // FS-02 : coupure des sessions inactives côté client.
        services.AddHostedService<InactivityService>();
        
        // Synchronisation des préférences (thème/langue) sur l'API (FS-15)
        services.AddHostedService<UserPreferenceSync>();
        
        // Login ViewModels
        services.AddTransient<LoginViewModel>();
        // Transient because a WPF window cannot be shown again once closed, so each resolution
        // must produce a new one.
        services.AddTransient<LoginWindow>();
        
        // Lock ViewModels
        services.AddTransient<LockViewModel>();

        // Shell ViewModels
        services.AddTransient<ShellViewModel>();
        // Transient for the same reason as the login window. Each resolution creates a new shell
        // window and a new shell view model.
        services.AddTransient<ShellWindow>();

        // Affichage client pour écran externe secondaire
        services.AddTransient<TicketDisplayViewModel>();
        // A new window per resolution, intended for a secondary display.
        services.AddTransient<TicketDisplayWindow>();

        // Dashboard
        services.AddTransient<DashboardViewModel>();
        // Views here are transient, so each navigation that resolves one builds a new view and,
        // through its constructor, a new view model.
        services.AddTransient<DashboardView>();
        
        // Autres Views & VMS
        services.AddTransient<AppointmentsView>();
        services.AddTransient<WaitingRoomView>();
        services.AddTransient<PrescriptionsView>();
        services.AddTransient<RevenuesView>();
        services.AddTransient<ExpensesView>();
        services.AddTransient<LaboratoryView>();
        services.AddTransient<StockView>();
        services.AddTransient<RemindersView>();
        services.AddTransient<SmsView>();
        services.AddTransient<ReportsView>();
        services.AddTransient<FiscalView>();
        services.AddTransient<SettingsView>();
    }

    /// <summary>
    /// Only logs the exception with its stack trace. Handled is left false, so after logging, the
    /// exception continues to WPF's default handling for unhandled dispatcher exceptions.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Exception non prevue du dispatcher (ERR_SYS_01)");
    }
}
