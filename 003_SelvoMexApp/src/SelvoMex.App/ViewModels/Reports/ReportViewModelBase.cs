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
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Reports;

namespace SelvoMex.App.ViewModels.Reports
{
    /// <summary>
    /// Socle commun des vues de rapport (§877 à §892).
    /// <para>
    /// Périodes et localisation sont résolus à l’affichage ; l’impression et l’export
    /// se font exclusivement depuis le dernier résultat reçu (§886 à §891).
    /// </para>
    /// </summary>
    public abstract partial class ReportViewModelBase : ViewModelBase, IRecipient<LanguageChangedMessage>
    {
        private readonly IReportsApiClient _reports;
        private readonly IClock _clock;

        /// <summary>Dernier résultat affiché — source de vérité pour impression et export (§890).</summary>
        private ReportPayloadDto? _lastPayload;

        [ObservableProperty]
        private DateTime fromDate;

        [ObservableProperty]
        private DateTime toDate;

        [ObservableProperty]
        private string? errorMessage;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PrintCommand))]
        [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
        private bool isEmpty;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PrintCommand))]
        [NotifyCanExecuteChangedFor(nameof(ExportCommand))]
        private bool isLoaded;

        [ObservableProperty]
        private ObservableCollection<ReportPresetOption> presets = new();

        [ObservableProperty]
        private ReportPeriodPreset selectedPreset = ReportPeriodPreset.CurrentMonth;

        [ObservableProperty]
        private ObservableCollection<ReportGranularityOption> granularities = new();

        [ObservableProperty]
        private ReportGranularity selectedGranularity = ReportGranularity.Day;

        protected ReportViewModelBase(
            ReportCode code,
            IReportsApiClient reports,
            LocalizationService localization,
            IClock clock,
            IMessenger messenger)
        {
            ArgumentNullException.ThrowIfNull(reports);
            ArgumentNullException.ThrowIfNull(localization);
            ArgumentNullException.ThrowIfNull(clock);
            ArgumentNullException.ThrowIfNull(messenger);

            Code = code;
            // A code missing from the catalogue fails construction instead of producing a view
            // without a definition.
            Definition = ReportCatalog.Find(code)
                ?? throw new ArgumentOutOfRangeException(nameof(code), code, "Rapport absent du catalogue.");
            _reports = reports;
            _clock = clock;
            Localization = localization;

            // Options localisées d’abord, puis la période par défaut du §878 : mois en cours.
            Presets = new ObservableCollection<ReportPresetOption>(
                Enum.GetValues<ReportPeriodPreset>().Select(p => new ReportPresetOption(p, ReportText.Preset(localization, p))));
            Granularities = new ObservableCollection<ReportGranularityOption>(BuildGranularities(localization));

            (DateOnly from, DateOnly to) = ReportPeriod.Resolve(ReportPeriodPreset.CurrentMonth, clock.Today);
            // Initialising the field to CurrentMonth does not run OnSelectedPresetChanged, so the
            // dates are resolved here explicitly. They are stored at midnight, and
            // DateOnly.FromDateTime drops the time again when loading.
            FromDate = from.ToDateTime(TimeOnly.MinValue);
            ToDate = to.ToDateTime(TimeOnly.MinValue);

            // Changement de langue : options, libellés et dernier résultat sont réappliqués (§877).
            messenger.Register<ReportViewModelBase, LanguageChangedMessage>(this, static (r, m) => r.Receive(m));
        }

        public ReportCode Code { get; }

        public ReportDefinition Definition { get; }

        protected LocalizationService Localization { get; }

        protected DateOnly Today => _clock.Today;

        /// <summary>Code métier lisible en titre (§820 ; règle de route du §828).</summary>
        public string DisplayCode => ReportCatalog.ToDisplayCode(Code);

        public string Title => ReportText.Title(Localization, Code);

        public bool HasPeriod => Definition.Filters.HasFlag(ReportFilterKind.Period);

        public bool HasGranularity => Definition.Filters.HasFlag(ReportFilterKind.Granularity);

        /// <summary>Demande de retour liste — abonné : la feuille (§833).</summary>
        public event EventHandler? CloseRequested;

        /// <summary>Demande d’impression — la feuille remet le payload à l’hôte (File P).</summary>
        public event EventHandler<DocumentPayloadDto>? PrintRequested;

        /// <summary>Demande d’export — la feuille remet le contenu composé à l’hôte (File P).</summary>
        public event EventHandler<ReportDocumentDto>? ExportRequested;

        /// <summary>Période réellement interrogée (bornes renvoyées par l’API).</summary>
        protected DateOnly LoadedFrom { get; private set; }

        protected DateOnly LoadedTo { get; private set; }

        /// <summary>
        /// Période affichée après chargement ; pour un état sans période,
        /// libellé d’arrêté à la date de fin (§890).
        /// </summary>
        public string? PeriodLabel => HasPeriod
            ? ReportText.PeriodLabel(Localization, LoadedFrom, LoadedTo)
            : ReportText.SnapshotLabel(Localization, LoadedTo);

        /// <summary>Changement de langue : options, titre, période et dernier résultat sont réappliqués.</summary>
        public void Receive(LanguageChangedMessage message)
        {
            // Option labels are fixed when each option is built, so the lists are rebuilt rather
            // than refreshed.
            Presets = new ObservableCollection<ReportPresetOption>(
                Enum.GetValues<ReportPeriodPreset>().Select(p => new ReportPresetOption(p, ReportText.Preset(Localization, p))));

            // La liste reconstruite peut réinitialiser la sélection liée : elle est restaurée.
            var granularity = SelectedGranularity;
            Granularities = new ObservableCollection<ReportGranularityOption>(BuildGranularities(Localization));
            // Restoring the value re-raises the change only if the rebuilt list altered the
            // selection. With a result loaded, that change re-runs the report through
            // OnSelectedGranularityChanged.
            SelectedGranularity = granularity;

            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(PeriodLabel));
            if (_lastPayload is { } payload)
            {
                // Re-applies the stored result without a request, so labels inside the result
                // follow the new language.
                Apply(payload);
            }

            OnLanguageChanged();
        }

        /// <summary>
        /// Chargement à chaque affichage : références d’abord, puis l’état.
        /// </summary>
        public override async Task OnNavigatedToAsync()
        {
            // Continuations stay on the captured context because bound properties are set after
            // each await. References must be loaded before the query that depends on them.
            await LoadReferencesAsync().ConfigureAwait(true);
            await LoadAsync().ConfigureAwait(true);
        }

        /// <summary>Références non sensibles dont dépendent les filtres (établissements, occupation). Sans requête par défaut.</summary>
        protected virtual Task LoadReferencesAsync() => Task.CompletedTask;

        [RelayCommand]
        private Task Refresh() => LoadAsync();

        [RelayCommand]
        private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>Impression du dernier résultat reçu (§888 à §891) ; le tirage est à l’hôte.</summary>
        [RelayCommand(CanExecute = nameof(CanPrintOrExport))]
        private void Print() =>
            PrintRequested?.Invoke(this, ReportDocumentComposer.ToPayload(Compose(), Localization));

        /// <summary>Export du dernier résultat reçu (§888 à §890) ; enregistrement à l’hôte.</summary>
        [RelayCommand(CanExecute = nameof(CanPrintOrExport))]
        private void Export() => ExportRequested?.Invoke(this, Compose());

        /// <summary>
        /// Print and export require a loaded result that is not empty.
        /// </summary>
        private bool CanPrintOrExport() => IsLoaded && !IsEmpty;

        private async Task LoadAsync()
        {
            // A load requested while one is running is dropped, not queued.
            if (IsBusy) return;

            // Saisie de période validée avant envoi (§878) : un message local actionnable (§1230).
            var from = DateOnly.FromDateTime(FromDate);
            var to = DateOnly.FromDateTime(ToDate);
            // Dates are checked only for reports with a period. Reports without one send null
            // bounds whatever the pickers hold.
            if (HasPeriod && ReportPeriod.Validate(from, to) is { } periodError)
            {
                ErrorMessage = ReportText.ResolveLocalError(Localization, periodError);
                return;
            }
            // Raised only after validation, so a rejected period never leaves the view busy.
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var payload = await _reports
                    .GetReportAsync(Code, BuildQuery(HasPeriod ? from : null, HasPeriod ? to : null))
                    .ConfigureAwait(true);
                // The bounds come from the payload, not the inputs, so the label shows the period
                // the API actually answered for.
                LoadedFrom = payload.From;
                LoadedTo = payload.To;
                // Stored before Apply so that Compose, and therefore print and export, always work
                // from this payload and never issue a request.
                _lastPayload = payload;
                Apply(payload);
                // Set after Apply, which sets IsEmpty, so both print and export CanExecute checks
                // see the final state.
                IsLoaded = true;
                OnPropertyChanged(nameof(PeriodLabel));
            }
            catch (ApiException ex)
            {
                ErrorMessage = ReportText.ResolveError(Localization, ex);
                // Clearing both flags disables print and export. The previous payload stays stored
                // but cannot be printed until a load succeeds.
                IsLoaded = false;
                IsEmpty = false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>Construit la requête commune ; les rapports étendus surchargent et appellent <c>base</c>.</summary>
        protected virtual ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) => new(
            From: fromDate,
            To: toDate,
            Granularity: HasGranularity ? SelectedGranularity : null);

        /// <summary>Applique le résultat à la vue ; positionne <see cref="IsEmpty"/>.</summary>
        protected abstract void Apply(ReportPayloadDto payload);

        /// <summary>Composition du dernier résultat affiché (§885). Jamais de requête.</summary>
        protected abstract ReportDocumentDto Compose();

        /// <summary>Point d’extension des rapports dérivés après un changement de langue.</summary>
        protected virtual void OnLanguageChanged() { }

        /// <summary>
        /// Resource key is built from the enum name, e.g. Reports_Granularity_Day. Renaming a
        /// member needs a matching resource key.
        /// </summary>
        private static IEnumerable<ReportGranularityOption> BuildGranularities(LocalizationService localization) =>
            Enum.GetValues<ReportGranularity>()
                .Select(g => new ReportGranularityOption(g, localization.GetString($"Reports_Granularity_{g}")));

        partial void OnSelectedPresetChanged(ReportPeriodPreset value)
        {
            // « Personnalisée » laisse les dates telles qu’elles sont (§878).
            if (value is ReportPeriodPreset.Custom)
            {
                return;
            }

            var (from, to) = ReportPeriod.Resolve(value, _clock.Today);
            // Dates are replaced without a query; the new period is used at the next load.
            FromDate = from.ToDateTime(TimeOnly.MinValue);
            ToDate = to.ToDateTime(TimeOnly.MinValue);
        }

        partial void OnSelectedGranularityChanged(ReportGranularity value)
        {
            if (IsLoaded)
            {
                // The returned task is not awaited. Only a shown result is re-queried; before the
                // first load, the new granularity is simply carried into the next query.
                RefreshCommand.ExecuteAsync(null);
            }
        }
    }
}
