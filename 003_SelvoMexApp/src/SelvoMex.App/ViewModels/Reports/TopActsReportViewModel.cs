using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Services;
using SelvoMex.App.Services.Api;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>Reports · Rpt-07 — Top des actes.</summary>
public sealed partial class TopActsReportViewModel : ReportViewModelBase
{
    private readonly IPatientsApiClient _patients;

    /// <summary>La liste des actes portée par la charge.</summary>
    [ObservableProperty] private ObservableCollection<TopActRow> rows = [];

    /// <summary>Les options du filtre Catégorie d'acte (« Tous » en tête — valeur vide).</summary>
    [ObservableProperty] private ObservableCollection<ReportFilterOption> categories = [];

    // Catégorie choisie dans le sélecteur ; null = toutes.
    [ObservableProperty] private int? selectedCategoryId;

    // Les praticiens : liste réutilisable (Patients), chargée une fois (PRD §9.7).
    private IReadOnlyList<PractitionerDto> _practitionerList = [];
    private bool _practitionersLoaded;

    /// <summary>Les options du filtre Praticien (« Tous » en tête — valeur vide).</summary>
    [ObservableProperty] private ObservableCollection<ReportFilterOption> practitioners = [];

    // Praticien choisi dans le sélecteur ; null = tous.
    [ObservableProperty] private int? selectedPractitionerId;

    /// <summary>Le montant facturé de l'acte n°1, prêt à afficher (ex. « 860 DA »).</summary>
    [ObservableProperty] private string topBilledText = string.Empty;

    /// <summary>Le poids de l'acte n°1 dans le total, prêt à afficher (ex. « 17 % ») ou « — » si le total est nul.</summary>
    [ObservableProperty] private string shareText = string.Empty;

    // Les séries du diagramme en barres.
    [ObservableProperty] private IEnumerable<ISeries> series = [];

    // Les axes du diagramme : les codes d'acte en libellés d'abscisse.
    [ObservableProperty] private IEnumerable<Axis> axes = [];

    /// <summary>L'axe des ordonnées commun aux onglets chiffrés.</summary>
    [ObservableProperty] private IEnumerable<Axis> valueAxes = [ReportCharts.ValueAxis()];

    // Montants livrés par l'API, jamais recalculés ici : celui de l'acte n°1 (chiffre de
    // l'en-tête) et le total facturé (part de l'en-tête, total rappelé au pied du tableau).
    private long _topBilledCts;
    private long _totalBilledCts;

    public TopActsReportViewModel(
        IReportsApiClient reports,
        IPatientsApiClient patients,
        LocalizationService localization,
        IClock clock,
        IMessenger messenger)
        : base(ReportCode.TopActs, reports, localization, clock, messenger)
    {
        ArgumentNullException.ThrowIfNull(patients);
        _patients = patients;

        // Categories come from the enum and need no server call, so they are built at
        // construction; practitioners wait for LoadReferencesAsync.
        BuildCategoryOptions();
    }

    /// <summary>Charge la liste des praticiens pour le sélecteur (une fois, PRD §9.7).</summary>
    protected override async Task LoadReferencesAsync()
    {
        if (_practitionersLoaded)
        {
            return;
        }

        try
        {
            // The continuation must resume on the captured context because the next lines set
            // bound observable properties.
            _practitionerList = await _patients.GetPractitionersAsync().ConfigureAwait(true);
            // The flag is set only after a successful fetch, so a failed call is retried on the
            // next load, with the error shown in the meantime.
            _practitionersLoaded = true;
            BuildPractitionerOptions();
        }
        catch (ApiException ex)
        {
            ErrorMessage = ReportText.ResolveError(Localization, ex);
        }
    }

    private void BuildPractitionerOptions()
    {
        // The selected id is saved and reassigned around the rebuild so the user's choice survives
        // the new option list; an id absent from the new list is still kept as the filter value.
        var current = SelectedPractitionerId;
        Practitioners =
        [
            new ReportFilterOption(null, Localization.GetString("Reports_Filter_AllPractitioners")),
            .. _practitionerList.Select(p => new ReportFilterOption(p.Id, p.FullName)),
        ];
        SelectedPractitionerId = current;
    }

    /// <summary>Le périmètre de l'état : dates, praticien et catégorie d'acte ; les autres filtres restent vides.</summary>
    protected override ReportQueryDto BuildQuery(DateOnly? fromDate, DateOnly? toDate) =>
        new(fromDate, toDate, null, null, null, null, null,
            SelectedPractitionerId,
            SelectedCategoryId is { } categoryId ? (ActCategory?)categoryId : null,
            null, null, null, null, null);

    /// <summary>Rangs, montants et libellés sont livrés tels quels par le serveur — la vue ne refait pas les calculs.</summary>
    protected override void Apply(ReportPayloadDto payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A payload without this section is treated as an empty report with zero totals, so the
        // share then reads « — ».
        var top = payload.TopActs ?? new TopActsReportDto(Array.Empty<TopActRowDto>(), 0, 0, 0);
        _topBilledCts = top.TopBilledCts;
        _totalBilledCts = top.TotalBilledCts;

        Rows = new ObservableCollection<TopActRow>(top.Rows.Select(r => new TopActRow(
            ReportRowFormat.Count(r.Rank),
            r.Rank,
            r.ActCode,
            r.ActLabel,
            Localization.GetEnumLabel("ActCategory_" + r.Category),
            ReportRowFormat.Count(r.Count),
            r.Count,
            ReportText.Money(r.BilledCts),
            ReportText.MoneyValue(r.BilledCts))));

        TopBilledText = Localization.GetFormattedString("Common_AmountDa", ReportText.Money(_topBilledCts));

        // Cumul de l'en-tête : part de l'acte n°1 dans le total facturé — en entiers,
        // sans passer la somme en doubles.
        ShareText = _totalBilledCts == 0
            ? "—"
            : (_topBilledCts * 100L / _totalBilledCts).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";

        IsEmpty = top.Rows.Count == 0;

        // Diagramme en barres : un acte par barre (code en libellé d'axe), longueur = effectif ;
        // l'ordre du classement est conservé.
        var values = new List<double>();
        // Values and labels are both taken from Rows in the same order, so bar i matches label i
        // and the ranking order.
        values.AddRange(Rows.Select(r => (double)r.Count));
        Series =
        [
            ReportCharts.Columns(values, Localization.GetString("Reports_Rpt07_ColCount"), ReportCharts.ColorAt(3)),
        ];
        var labels = new List<string>();
        labels.AddRange(Rows.Select(r => r.ActCode));
        Axes = [ReportCharts.LabelAxis(labels)];
    }

    /// <summary>La culture change en session (ADR-015) : les sélecteurs de filtres sont rebâtis (« Tous » et les catégories dans la nouvelle langue).</summary>
    protected override void OnLanguageChanged()
    {
        BuildCategoryOptions();
        // Rebuilt from the cached list only; no new fetch is made on a language change.
        BuildPractitionerOptions();
    }

    // Les catégories : « Tous » en tête (valeur vide), puis les libellés du dictionnaire via la
    // clé d'enum ActCategory_<Valeur>, rebâtis à chaque changement de langue.
    private void BuildCategoryOptions()
    {
        var current = SelectedCategoryId;
        Categories =
        [
            new ReportFilterOption(null, Localization.GetString("Reports_Filter_AllActCategories")),
            .. Enum.GetValues<ActCategory>()
                .Select(c => new ReportFilterOption((int)c, Localization.GetEnumLabel("ActCategory_" + c))),
        ];
        SelectedCategoryId = current;
    }

    // Rang/Code/Acte/Catégorie cadrés à gauche, Effectif/Facturé cadrés à droite. Pied visible : « Total » en tête, effectif cumulé puis « Facturé » cumulé.
    // Le périmètre déroule les filtres actifs (PRD §16.7).
    // Mise en page : l'orientation suit le nombre de colonnes.
    protected override ReportDocumentDto Compose()
    {
        var headers = new List<string>
            { Localization.GetString("Reports_Rpt07_ColRank"), Localization.GetString("Reports_Rpt07_ColCode"),
              Localization.GetString("Reports_Rpt07_ColAct"), Localization.GetString("Reports_Rpt07_ColCategory"),
              Localization.GetString("Reports_Rpt07_ColCount"), Localization.GetString("Reports_Rpt07_ColBilled") };
        // Numeric cells carry their raw value next to the formatted text; the boolean marks
        // right-aligned columns.
        var rows = Rows.Select(r => (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
            { new(r.RankText, true, r.Rank), new(r.ActCode, false), new(r.ActLabel, false),
              new(r.CategoryLabel, false), new(r.CountText, true, r.Count), new(r.BilledText, true, r.BilledValue) }).ToList();
        var totals = (IReadOnlyList<ReportCellDto>)new List<ReportCellDto>
        {
            // The footer count is summed from the displayed rows, while the billed total is the
            // server figure, not a sum of the rows.
            new(Localization.GetString("Reports_Total")), new(string.Empty), new(string.Empty), new(string.Empty),
            new(ReportRowFormat.Count(Rows.Sum(r => r.Count)), true), new(ReportText.Money(_totalBilledCts), true, ReportText.MoneyValue(_totalBilledCts)),
        };
        // Six headers here; ReportLayout decides the orientation from that count.
        return new ReportDocumentDto(DisplayCode, Title, PeriodLabel, LoadedFrom, LoadedTo,
            new List<string>(ActiveFilterLabels()), headers, rows, totals, Today, ReportLayout.IsLandscapeFor(headers.Count));
    }

    // Libellés humains des filtres ACTIFS, pied du document imprimé (PRD §16.7) : catégorie
    // d'acte, praticien. Valeurs vides = « tous » → rien n'est ajouté.
    private IEnumerable<string> ActiveFilterLabels()
    {
        // A selected id with no matching option adds no label, so the printed scope can omit a
        // filter that still applies to the query.
        if (SelectedCategoryId is { } categoryId
            && Categories.FirstOrDefault(c => c.Id == categoryId) is { } category)
        {
            yield return Localization.GetFormattedString("Reports_Filter_ActCategory", category.Label);
        }

        if (SelectedPractitionerId is { } practitionerId
            && Practitioners.FirstOrDefault(p => p.Id == practitionerId) is { } practitioner)
        {
            yield return Localization.GetFormattedString("Reports_Filter_Practitioner", practitioner.Label);
        }
    }
}
