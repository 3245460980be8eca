/*
 * Configures and starts the server process: it creates a daily rolling file logger, registers
 * database, security, backup, licensing, fiscal, document, finance, medical, reminder, SMS and
 * report services in the container, and adds several hosted background workers. After the host is
 * built, it migrates the database and runs the seeder in a short-lived scope before the request
 * pipeline is assembled. Middleware runs in this order: exception handler, session token, then the
 * licence read-only check unless the development bypass is active. The endpoint groups and the
 * SignalR events hub come after that. A startup failure is logged as fatal and rethrown, and the
 * logger is flushed on every exit path.
 */
using SelvoMex.Data;
using SelvoMex.Data.Seeding;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Events;
using SelvoMex.Services.Appointments;
using SelvoMex.Services.Patients;
using SelvoMex.Services.Prescriptions;
using SelvoMex.Services.Backup;
using SelvoMex.Services.Billing;
using SelvoMex.Services.Documents;
using SelvoMex.Services.Expenses;
using SelvoMex.Services.Fiscal;
using SelvoMex.Services.Imaging;
using SelvoMex.Services.Licensing;
using SelvoMex.Services.Security;
using SelvoMex.Services.Payments;
using SelvoMex.Services.Settings;
using SelvoMex.Services.Revenues;
using SelvoMex.Services.Reminders;
using SelvoMex.Services.Sms;
using SelvoMex.Services.Reports;
using SelvoMex.Services.Stock;
using SelvoMex.Services.WorkOrders;
using SelvoMex.Services.WaitingQueue;
using SelvoMex.Sms;
using SelvoMex.Server.Backups;
using SelvoMex.Server.Endpoints;
using SelvoMex.Server.Events;
using SelvoMex.Server.Infrastructure;
using SelvoMex.Server.Security;
using SelvoMex.Server.Workers;
using Microsoft.AspNetCore.Http.Features;
using SelvoMex.Server.Hubs;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace SelvoMex.Server;

public class Program
{
    /// <summary>
    /// Order matters here: the logger exists before anything can fail, services are registered
    /// before Build, and the schema is migrated and seeded before RunAsync starts serving requests
    /// and hosted workers.
    /// </summary>
    private static async Task Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Journalisation (§9.4) — fichier en AppData commun, rotation quotidienne.
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SelvoMex", "Logs");

        // The level name is parsed case-insensitively, so "debug" works. A missing or unparsable
        // value falls back to Information. Because Enum.TryParse also accepts numeric strings, "1"
        // yields Debug.
        var logLevel = Enum.TryParse<Serilog.Events.LogEventLevel>(
                builder.Configuration["Serilog:MinimumLevel"], ignoreCase: true, out var minimum)
            ? minimum
            : Serilog.Events.LogEventLevel.Information;

        // The logger is created outside the try so that the catch block below can still log a
        // fatal startup error. The "server-.log" name combined with daily rolling inserts the date
        // before the extension. Each file is capped at 1024*1024*1024 = 1,073,741,824 bytes, and
        // 31 files are kept, which is about a month at one file per day. Microsoft.AspNetCore is
        // held at Warning whatever the configured level is.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(logLevel)
            .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: Path.Combine(logDirectory, "server-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: System.Globalization.CultureInfo.InvariantCulture,
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 31,
                encoding: System.Text.Encoding.UTF8)
            .CreateLogger();

        // Anything thrown from here through RunAsync, including the missing-configuration and
        // platform checks, reaches the fatal log and is then rethrown.
        try
        {
            // Journalisation branchée sur le pipeline d'hébergement (§9.4).
            builder.Host.UseSerilog();

            // §12.1 — seule occurrence du support Windows Service dans le Server.
            builder.Services.AddWindowsService(options =>
            {
                // Under the Windows service manager, the host runs with this service name. Outside
                // it, AddWindowsService leaves console hosting unchanged.
                options.ServiceName = "SelvoMexServer";
            });

            // Without Server:Urls, Kestrel listens on all IPv4 interfaces on port 5199.
            builder.WebHost.UseUrls(builder.Configuration["Server:Urls"] ?? "http://0.0.0.0:5199");

            // This lambda runs each time a context is created. The configured string goes through
            // Reveal before Npgsql sees it, and a missing string throws at resolution time, not
            // here.
            builder.Services.AddDbContext<SelvoMexDbContext>((sp, options) =>
                options.UseNpgsql(
                    SelvoMex.Services.Security.MachineSecretProtector.Reveal(
                        sp.GetRequiredService<IConfiguration>().GetConnectionString("SelvoMex")
                        ?? throw new InvalidOperationException(
                            "ConnectionStrings:SelvoMex manquante (appsettings.json)."))));

            // The same string is read eagerly, so a missing value stops startup before Build. The
            // revealed value feeds BackupOptions.ConnectionString.
            var db = SelvoMex.Services.Security.MachineSecretProtector.Reveal(
                builder.Configuration.GetConnectionString("SelvoMex")
                ?? throw new InvalidOperationException("ConnectionStrings:SelvoMex manquante (appsettings.json)."));

            // IClock is a singleton so that the session store, the seeder and the trial service
            // all share one time source.
            builder.Services.AddSingleton<IClock, SystemClock>();
            // The PBKDF2 iteration count comes from Security:Pbkdf2Iterations, or
            // PasswordHasher.DefaultIterations when the key is absent. The factory lambda captures
            // builder.Configuration.
            builder.Services.AddSingleton<IPasswordHasher>(_ => new PasswordHasher(
                builder.Configuration.GetValue("Security:Pbkdf2Iterations", PasswordHasher.DefaultIterations)));
            // The sliding session lifetime defaults to 10 minutes. A value of 15 in
            // Security:SessionSlidingMinutes becomes TimeSpan.FromMinutes(15). The store is a
            // singleton, so sessions live in process memory.
            builder.Services.AddSingleton<ISessionStore>(sp => new SessionStore(
                sp.GetRequiredService<IClock>(),
                TimeSpan.FromMinutes(builder.Configuration.GetValue("Security:SessionSlidingMinutes", 10))));
            // The login throttle is a singleton, so its state persists across requests for the
            // life of the process.
            builder.Services.AddSingleton<ILoginThrottle, LoginThrottle>();

            // Seed systématique au démarrage : pas de base vierge (§7.2, seed idempotent).
            var includeDemoData = builder.Configuration.GetValue("Seeding:IncludeDemoData", true);
            // The seeder receives ReceivableLedger.RecomputeAsync as a delegate, not as a service.
            // Demo data is included unless Seeding:IncludeDemoData is explicitly false.
            builder.Services.AddScoped(sp => new DbSeeder(
                sp.GetRequiredService<SelvoMexDbContext>(),
                sp.GetRequiredService<IClock>(),
                sp.GetRequiredService<IPasswordHasher>(),
                sp.GetRequiredService<ILogger<DbSeeder>>(),
                ReceivableLedger.RecomputeAsync,
                includeDemoData));

            // §9.3 — bus d'événements en mémoire ; jamais d'UDP broadcast.
            builder.Services.AddSignalR();
            // The broadcaster is a singleton alongside the SignalR services registered just above,
            // so every scoped service publishes through one shared instance.
            builder.Services.AddSingleton<IEventBroadcaster, EventBroadcaster>();

            builder.Services.AddScoped<IPatientService, PatientService>();
            builder.Services.AddScoped<ITreatmentPlanService, TreatmentPlanService>();
            builder.Services.AddScoped<IAppointmentService, AppointmentService>();
            // NoShowWorker is a hosted service. It starts with RunAsync, after migration and
            // seeding have finished.
            builder.Services.AddHostedService<NoShowWorker>();
            builder.Services.AddScoped<IWaitingQueueService, WaitingQueueService>();
            builder.Services.AddScoped<IPrescriptionService, PrescriptionService>();

            // §5.2 — sauvegardes : le disque secondaire est une destination SUPPLÉMENTAIRE,
            // jamais le seul lieu de stockage.
            var backupOptions = new BackupOptions
            {
                ConnectionString = db,
                Passphrase = SelvoMex.Services.Security.MachineSecretProtector.Reveal(
                    builder.Configuration["Backup:Passphrase"]
                    ?? throw new InvalidOperationException("Backup:Passphrase manquante (appsettings.json).")),
                PgToolsBin = builder.Configuration["Backup:PgToolsBin"] ?? @"C:\Program Files\PostgreSQL\17\bin",
                ExternalPath = builder.Configuration["Backup:ExternalPath"],
                ScheduledTime = TimeOnly.TryParseExact(
                    builder.Configuration["Backup:ScheduledTime"], "HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var scheduled)
                    ? scheduled
                    : BackupOptions.DefaultScheduledTime,
            };
            // backupOptions is built eagerly because its StorageDirectory is reused by the
            // settings, licensing, documents, expenses and imaging options and by the trial
            // anchor. ScheduledTime needs exactly "HH:mm": "02:30" parses, but "2:30" does not and
            // falls back to BackupOptions.DefaultScheduledTime. A missing Backup:Passphrase stops
            // startup.
            builder.Services.AddSingleton(backupOptions);
            // A single BackupLock instance is shared by every consumer that resolves it, including
            // the scoped backup and restore services.
            builder.Services.AddSingleton<BackupLock>();           // verrou partagé, §9.1
            builder.Services.AddSingleton<IDbSnapshotProvider, PgDumpSnapshotProvider>();
            builder.Services.AddScoped<IBackupService, BackupService>();
            builder.Services.AddScoped<IRestoreService, RestoreService>();
            // BackupRunner is a singleton, so its state outlives individual request scopes while
            // BackupWorker drives it in the background.
            builder.Services.AddSingleton<BackupRunner>();         // file + reprise, §12.4
            builder.Services.AddHostedService<BackupWorker>();

            // Paramètres applicatifs par clinique (logo, infos).
            builder.Services.AddSingleton(new SelvoMex.Services.Settings.SettingsOptions
            {
                StorageDirectory = backupOptions.StorageDirectory,
            });
            // Settings, user preferences and catalog are scoped per request and share that
            // request's DbContext.
            builder.Services.AddScoped<ISettingService, SettingService>();
            builder.Services.AddScoped<IUserPreferenceService, UserPreferenceService>();
            builder.Services.AddScoped<ICatalogService, CatalogService>();

            // §3.6 mode consultation : le contrôle de licence n'est désactivé que si la
            // variable d'environnement vaut 1 ET que Licensing:Enforce vaut false.
            var licensingDisabled = string.Equals(
                Environment.GetEnvironmentVariable("SELVOMEX_LICENSING_DISABLED"), "1", StringComparison.Ordinal);
            // Licensing:Enforce defaults to true. The bypass needs both the environment variable
            // to equal exactly "1" (ordinal comparison) and Enforce to be false. With the variable
            // set to "1" but Enforce unset, licensing stays enforced.
            var licenseEnforced = builder.Configuration.GetValue("Licensing:Enforce", defaultValue: true);

            // §5.3 — licence hors ligne, clé publique en configuration.
            var licensingOptions = new LicensingOptions
            {
                PublicKey = builder.Configuration["Licensing:PublicKey"]
                    ?? throw new InvalidOperationException("Licensing:PublicKey manquante (appsettings.json)."),
                StorageDirectory = backupOptions.StorageDirectory,
                ExpiryWarningDays = builder.Configuration.GetValue("Licensing:ExpiryWarningDays", 30),
                ActivationUrl = builder.Configuration["Licensing:ActivationUrl"],
                ActivationTimeoutSeconds =
                    builder.Configuration.GetValue("Licensing:ActivationTimeoutSeconds", 15),
                DevelopmentBypass = licensingDisabled && !licenseEnforced,
            };
            // The options instance is registered before the platform check, but the check still
            // throws before Build if it fails.
            builder.Services.AddSingleton(licensingOptions);
            // Any OS other than Windows or Linux throws here. The catch block logs it as fatal and
            // rethrows.
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
            {
                throw new PlatformNotSupportedException(
                    "SelvoMex.Server est un service Windows (DEC-01) : l'empreinte machine "
                    + "de la licence lit le registre.");
            }

            // A single fingerprint provider instance is created and registered as the singleton,
            // so every resolution returns that object.
            var fingerprintProvider = new WindowsMachineFingerprintProvider();
            builder.Services.AddSingleton<IMachineFingerprintProvider>(fingerprintProvider);
            // The trial anchor directory is resolved from configuration each time a scope builds
            // TrialService, using ResolveTrialAnchorDirectory below. Its fallback chain is: config
            // key, then environment variable, then the parent of the backup storage, then the
            // storage itself.
            builder.Services.AddScoped(sp => new TrialService(
                sp.GetRequiredService<SelvoMexDbContext>(),
                sp.GetRequiredService<IMachineFingerprintProvider>(),
                sp.GetRequiredService<IClock>(),
                anchorDirectory: ResolveTrialAnchorDirectory(
                    sp.GetRequiredService<IConfiguration>(), backupOptions),
                sp.GetRequiredService<ILogger<TrialService>>()));

            // Activation en ligne (§7.3).
            builder.Services.AddHttpClient<OnlineActivationClient>();

            // LicenseService is scoped and is registered after its collaborators, the trial
            // service, the typed activation HttpClient and the fingerprint provider.
            builder.Services.AddScoped<ILicenseService, LicenseService>();

            // §12.3 — nouveau départ local: regenere l'identite d'installation. AUCUN
            // setting metier propage (DEC-08).
            builder.Services.AddScoped<FreshStartService>();

            // §6.8 — sécurité personnelle : comptes persistés, audit append-only, session.
            builder.Services.AddScoped<IUserService, UserService>();
            builder.Services.AddScoped<IAuditQueryService, AuditQueryService>();
            builder.Services.AddScoped<IFiscalProfileService, FiscalProfileService>();
            builder.Services.AddScoped<IFiscalPeriodService, FiscalPeriodService>();
            builder.Services.AddScoped<IFixedAssetService, FixedAssetService>();
            // The concrete FiscalCalendarService is registered by itself, and the interface
            // forwards to it. Within one scope, both types therefore resolve to the same instance,
            // not two separate ones.
            builder.Services.AddScoped<FiscalCalendarService>();
            builder.Services.AddScoped<IFiscalCalendarService>(sp =>
                sp.GetRequiredService<FiscalCalendarService>());
            builder.Services.AddScoped<IDeclarationService, DeclarationService>();
            builder.Services.AddScoped<IPayrollService, PayrollService>();
            builder.Services.AddScoped<IFiscalEstimateService, FiscalEstimateService>();
            builder.Services.AddScoped<ITaxReferentialService, TaxReferentialService>();
            builder.Services.AddScoped<IFiscalDashboardService, FiscalDashboardService>();
            builder.Services.AddScoped<IFiscalExportService, FiscalExportService>();

            // §9.1 fichiers importés — documents médicaux rangés par patient.
            builder.Services.AddSingleton(new DocumentsOptions
            {
                StorageDirectory = backupOptions.StorageDirectory,
            });
            // The document service gets its storage root from the DocumentsOptions singleton
            // registered just above, which reuses the backup storage directory.
            builder.Services.AddScoped<IDocumentService, DocumentService>();

            // §6.4 cœur financier — encaissements, facturation interne, revenus.
            builder.Services.AddScoped<IPaymentService, PaymentService>();
            builder.Services.AddScoped<IBillingService, BillingService>();
            // The payment, billing and revenue services are scoped, so within a request they share
            // one DbContext and its change tracking.
            builder.Services.AddScoped<IRevenueService, RevenueService>();

            // §6.5 achat et dépenses : fichiers joints rangés par jour de saisie.
            builder.Services.AddSingleton(new ExpensesOptions
            {
                StorageDirectory = backupOptions.StorageDirectory,
            });
            builder.Services.AddScoped<IExpenseService, ExpenseService>();
            builder.Services.AddScoped<IExpenseAttachmentService, ExpenseAttachmentService>();
            // RecurringExpenseWorker is hosted, so it runs from startup to shutdown independently
            // of any request.
            builder.Services.AddHostedService<RecurringExpenseWorker>();

            // §6.7 volet médical complet — bons, laboratoire, stock, imagerie.
            builder.Services.AddScoped<IWorkOrderService, WorkOrderService>();
            // LabOverdueWorker and StockExpiryWorker are hosted services that run next to the
            // scoped work-order and stock services.
            builder.Services.AddHostedService<LabOverdueWorker>();
            builder.Services.AddScoped<IStockService, StockService>();
            builder.Services.AddHostedService<StockExpiryWorker>();
            // Imaging also stores its files under the backup storage directory.
            builder.Services.AddSingleton<ImagingOptions>(
                new ImagingOptions { StorageDirectory = backupOptions.StorageDirectory });
            builder.Services.AddScoped<IImagingService, ImagingService>();

            // §6.6 rappels de suivi — sweep idempotent de l'aube + fil plancher.
            builder.Services.AddScoped<IReminderService, ReminderService>();
            // ReminderSweepService is registered as a concrete scoped type for ReminderSweepWorker
            // to use.
            builder.Services.AddScoped<ReminderSweepService>();
            builder.Services.AddHostedService<ReminderSweepWorker>();

            // §9.5 SMS — passerelle REST configurable ou provider sond (DEC-07/DEC-15).
            var smsOptions = builder.Configuration.GetSection("Sms").Get<SmsProviderOptions>()
                ?? new SmsProviderOptions();
            // Without a Sms section, a default SmsProviderOptions is used, so the singleton is
            // never null.
            builder.Services.AddSingleton(smsOptions);
            // This is a named client keyed by HttpGatewayProvider.ProviderName. The options are
            // captured once at startup, so configuration changes need a restart.
            builder.Services.AddHttpClient(HttpGatewayProvider.ProviderName, client =>
            {
                // The base address is set only when one is configured; otherwise callers must
                // supply absolute URIs.
                if (smsOptions.GatewayBaseAddress is not null)
                {
                    client.BaseAddress = smsOptions.GatewayBaseAddress;
                }
                // GatewayTimeoutSeconds is applied as whole seconds. A value of 30 gives
                // TimeSpan.FromSeconds(30).
                client.Timeout = TimeSpan.FromSeconds(smsOptions.GatewayTimeoutSeconds);
                // The Bearer header is added only for a non-blank key, so an empty or whitespace
                // key sends no Authorization header.
                if (!string.IsNullOrWhiteSpace(smsOptions.GatewayApiKey))
                {
                    client.DefaultRequestHeaders.Add(
                        "Authorization", $"Bearer {smsOptions.GatewayApiKey}");
                }
            });
            builder.Services.AddSingleton<ISmsProviderResolver, SmsProviderResolver>();
            builder.Services.AddScoped<ISmsService, SmsService>();
            builder.Services.AddScoped<SmsDispatchService>();
            builder.Services.AddScoped<SmsScheduleService>();
            builder.Services.AddHostedService<SmsWorker>();
            builder.Services.AddHostedService<ApptReminderWorker>();
            // LicenseCheckWorker is a hosted service and is registered whether or not the
            // development bypass is on.
            builder.Services.AddHostedService<LicenseCheckWorker>();

            // §8.3 — rapports.
            builder.Services.AddScoped<IReportService, ReportService>();

            // Sentinelle défensive (DEC-09) : gestionnaire des exceptions non rattrapées.
            builder.Services.AddExceptionHandler<UnhandledExceptionHandler>();

            // Build freezes the container. No registration is possible after this line.
            var app = builder.Build();

            // Base de données Server = EF Core (DEC-05) : migrations au démarrage, puis
            // seed systématique idempotent.
            using (var scope = app.Services.CreateScope())
            {
                // The context is scoped, so an explicit scope is created, and it is disposed once
                // seeding ends.
                var context = scope.ServiceProvider.GetRequiredService<SelvoMexDbContext>();
                // Pending migrations are applied first, so that the seeder writes against the
                // current schema.
                await context.Database.MigrateAsync();

                var seeder = scope.ServiceProvider.GetRequiredService<DbSeeder>();
                // Seeding runs on every start, and the registration comment describes it as
                // idempotent.
                await seeder.SeedAsync();
            }

            // Sentinelle défensive (DEC-09) : rattrape toute exception non gérée qui
            // remonterait jusqu'à l'hébergement.
            app.UseExceptionHandler(_ => { });

            // §7.2 — enveloppe d'enregistrement du jeton de session, hors routage.
            app.UseMiddleware<SessionTokenMiddleware>();

            // With the bypass on, the licence middleware is left out entirely and a warning is
            // logged. Otherwise every request passes through the read-only licence check.
            if (licensingOptions.DevelopmentBypass)
            {
                Log.Warning(
                    "CONTROLE DE LICENCE DESACTIVE — {Variable}=1 ET Licensing:Enforce=false. "
                    + "Attendu en developpement et en test, JAMAIS en production (DEC-09)",
                    "SELVOMEX_LICENSING_DISABLED");
            }
            else
            {
                // This is placed after the session middleware and before the endpoint mappings, so
                // licence checks apply to all routes mapped below.
                app.UseMiddleware<LicenseReadOnlyMiddleware>();
            }

            app.MapAuthEndpoints();
            app.MapUsersEndpoints();
            app.MapAuditEndpoints();
            // This is the only endpoint group that receives the hosting environment.
            app.MapSystemEndpoints(app.Environment);
            app.MapPatientsEndpoints();
            app.MapTreatmentPlansEndpoints();
            app.MapAppointmentsEndpoints();
            app.MapWaitingQueueEndpoints();
            app.MapPrescriptionsEndpoints();
            app.MapDashboardEndpoints();
            app.MapBackupsEndpoints();
            app.MapSettingsEndpoints();
            app.MapCatalogEndpoints();
            app.MapFiscalEndpoints();
            app.MapDocumentsEndpoints();
            app.MapPaymentEndpoints();
            app.MapBillingEndpoints();
            app.MapRevenueEndpoints();
            app.MapExpenseEndpoints();
            app.MapWorkOrderEndpoints();
            app.MapStockEndpoints();
            app.MapImagesEndpoints();
            app.MapRemindersEndpoints();
            app.MapSmsEndpoints();
            app.MapReportsEndpoints();
            // The SignalR hub path clients connect to for server events.
            app.MapHub<EventsHub>("/hubs/events");

            // This blocks until host shutdown and also starts every hosted worker registered
            // above.
            await app.RunAsync();
        }
        catch (Exception exception)
        {
            // The exception is logged and then rethrown, so the process still ends with the
            // failure.
            Log.Fatal(exception, "Demarrage du Server impossible");
            throw;
        }
        finally
        {
            // Flushing runs on both normal shutdown and failure, so buffered log lines are written
            // before exit.
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// Racine durable des témoins de période d'essai (DEC-04) : `Trial:AnchorDirectory`
    /// (config), sinon la variable d'environnement `SELVOMEX_TRIAL_ANCHOR`, sinon le
    /// répertoire parent du stockage des sauvegardes, sinon ce stockage lui-même.
    /// </summary>
    internal static string ResolveTrialAnchorDirectory(
        IConfiguration configuration, BackupOptions options) =>
        configuration["Trial:AnchorDirectory"]
        ?? Environment.GetEnvironmentVariable("SELVOMEX_TRIAL_ANCHOR")
        ?? Path.GetDirectoryName(options.StorageDirectory)
        ?? options.StorageDirectory;
}
