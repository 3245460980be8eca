using System.Globalization;
using System.Linq;
using System.Text;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Data.Seeding;

public sealed partial class DbSeeder
{
    /// <summary>Identifiant du compte administrateur intégré (affiché par <c>GET /api/system/demo-access</c>).</summary>
    public const string AdminUsername = "admin";

    /// <summary>Mot de passe initial du compte administrateur intégré.</summary>
    public const string AdminPassword = "admin1234";

    /// <summary>Mot de passe commun des comptes de démonstration.</summary>
    public const string DemoPassword = "demo1234";

    /// <summary>Clé de réglage du manifeste du jeu de démonstration (dernier Id par table à sa création).</summary>
    public const string DemoManifestKey = "Demo.Manifest";

    /// <summary>Entrée du manifeste qui porte la version de son format.</summary>
    public const string DemoManifestVersionKey = "$version";

    /// <summary>Code de la séquence des codes-barres patients (unique, année 0).</summary>
    private const string PatientSequenceCode = "PAT";

    /// <summary>Code de la séquence annuelle des bons de travaux de laboratoire.</summary>
    private const string WorkOrderSequenceCode = "BT";

    /// <summary>Préfixe des codes-barres patients (P-000001).</summary>
    private const string BarcodePrefix = "P-";

    /// <summary>Format numérique des codes-barres patients.</summary>
    private const string BarcodeNumberFormat = "D6";

    /// <summary>Catégorie de charges des consommables.</summary>
    private const string ConsumablesCategoryLabel = "Consommables & fournitures";

    /// <summary>Catégorie de charges du laboratoire de prothèse (RG-M08-016).</summary>
    private const string LabCategoryLabel = "Laboratoire (prothèses)";

    /// <summary>Fournisseur de démonstration désactivé, porteur de la paire commande/annulation.</summary>
    private const string InactiveSupplierName = "Fournitures Dentaires Bab Ezzouar";

    /// <summary>Ancienneté, en jours, du consentement au plan de traitement en cours de démonstration.</summary>
    private const int InProgressPlanConsentDaysAgo = 152;

    /// <summary>Nom de la ressource embarquée du catalogue des médicaments (M07).</summary>
    private const string MedicationsResourceName = "SelvoMex.Data.Seed.medications.csv";

    /// <summary>Séparateur des familles d'allergie d'une même molécule.</summary>
    private const string AllergyFamilySeparator = "; ";

    /// <summary>Notes de l'échéancier de démonstration.</summary>
    private const string DemoScheduleNotes = "Échéancier de démonstration : solde réglé en trois versements.";

    /// <summary>Action d'audit de l'abandon de créance.</summary>
    private const string WriteOffAuditAction = "WriteOff";

    /// <summary>Notes des mouvements de stock initiaux du jeu de démonstration.</summary>
    private const string StockInitialNotes = "Stock initial (jeu de démonstration)";

    /// <summary>Libellé du plan de traitement en brouillon de démonstration.</summary>
    private const string DraftPlanLabel = "Assainissement parodontal et bridge";

    /// <summary>Libellé du plan de traitement en cours de démonstration.</summary>
    private const string InProgressPlanLabel = "Réhabilitation de la 26";

    /// <summary>Motif des rendez-vous annulés de démonstration.</summary>
    private const string DemoCancelReason = "Annulé à la demande du patient.";

    private readonly SelvoMexDbContext _db;
    private readonly IClock _clock;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ILogger<DbSeeder> _logger;

    /// <summary>
    /// Recalcul d'une créance patient (<c>ReceivableLedger.RecomputeAsync</c> côté Services) ;
    /// <c>null</c> : les créances de démonstration ne sont pas posées.
    /// </summary>
    private readonly Func<SelvoMexDbContext, IClock, int, CancellationToken, Task<Receivable?>>? _recomputeReceivable;

    private readonly bool _includeDemoData;

    /// <summary>Graphe clinique du jeu de démonstration, posé par <see cref="SeedDemoPatientsAsync"/> dans cette exécution.</summary>
    private DemoClinicalGraph? _demoGraph;

    /// <summary>
    /// Crée le seeder ; <paramref name="recomputeReceivable"/> est fourni par Services, que Data ne référence pas.
    /// </summary>
    public DbSeeder(
        SelvoMexDbContext db,
        IClock clock,
        IPasswordHasher passwordHasher,
        ILogger<DbSeeder> logger,
        Func<SelvoMexDbContext, IClock, int, CancellationToken, Task<Receivable?>>? recomputeReceivable,
        bool includeDemoData)
    {
        // The callback may be null; only these four dependencies are required.
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(passwordHasher);
        ArgumentNullException.ThrowIfNull(logger);

        _db = db;
        _clock = clock;
        _passwordHasher = passwordHasher;
        _logger = logger;
        _recomputeReceivable = recomputeReceivable;
        _includeDemoData = includeDemoData;
    }

    /// <summary>
    /// Seed complet et idempotent : référentiels, compte admin, puis — si demandé et jamais fait —
    /// le jeu de démonstration, dans une transaction, clos par son manifeste.
    /// </summary>
    public async Task SeedAsync(CancellationToken cancellationToken = default)
    {
        // ---- Référentiels : chaque étape n'ajoute que ce qui manque.
        await SeedWilayasAsync(cancellationToken);
        await SeedDentalActsAsync(cancellationToken);
        await SeedTaxParametersAsync(cancellationToken);
        await SeedIrgBracketsAsync(cancellationToken);
        await SeedDeadlineRulesAsync(cancellationToken);
        await SeedExpenseCategoriesAsync(cancellationToken);
        await SeedSettingsAsync(cancellationToken);
        await SeedSmsTemplatesAsync(cancellationToken);
        await SeedSequencesAsync(cancellationToken);
        await SeedPermissionsAsync(cancellationToken);
        await SeedMedicationAlertRulesAsync(cancellationToken);
        await MergeDoseCalculatorRulesAsync(cancellationToken);
        await SeedMedicationsFromCsvAsync(cancellationToken);
        // This runs after the CSV import, but its query reads only saved rows, so medications
        // added in this run are not seen. They already got their family from ResolveAllergyFamily
        // when they were created.
        await DeriveMedicationAllergyFamiliesAsync(cancellationToken);
        // The reference data is saved before the admin step. Settings and SMS templates changed
        // here are then already stored when the demo steps query them.
        await _db.SaveChangesAsync(cancellationToken);

        // ---- Compte admin (et praticien par défaut), enregistré avant le jeu de démonstration
        // qui en lit l'Id.
        await SeedAdminUserAsync(cancellationToken);
        // This save assigns the Id of a default practitioner created just above.
        // SeedDemoUsersAsync reads practitioners from the database, not from the change tracker,
        // so without this save its accounts would get no practitioner.
        await _db.SaveChangesAsync(cancellationToken);

        // ---- Jeu de démonstration : une seule fois (manifeste absent) et seulement sur une base
        // sans patient (SeedDemoPatientsAsync pose alors _demoGraph).
        var demoSeeded = false;
        // The manifest setting is the only "already done" marker. Deleting it while demo rows
        // remain makes the next start run the demo steps again on a base that now has patients.
        if (_includeDemoData
            && !await _db.Settings.AnyAsync(s => s.Key == DemoManifestKey, cancellationToken))
        {
            // Disposing the transaction without a commit rolls back every SaveChangesAsync inside
            // it. If any demo step throws, no demo rows and no manifest remain, so the next run
            // starts the demo set again from a clean state.
            await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

            await SeedDemoPatientsAsync(cancellationToken);
            // A null graph means SeedDemoPatientsAsync found a patient already in the base. The
            // demo users, stock, receivables and the rest are then all skipped, not only the
            // patients.
            if (_demoGraph is not null)
            {
                await SeedDemoCabinetIdentityAsync(cancellationToken);
                await SeedDemoUsersAsync(cancellationToken);
                await SeedDemoToothRecordsAsync(cancellationToken);
                await SeedDemoTreatmentPlansAsync(cancellationToken);
                await SeedDemoAppointmentsAsync(cancellationToken);
                await SeedDemoWaitingQueueAsync(cancellationToken);
                await SeedDemoReceivablesAsync(cancellationToken);
                await SeedDemoStockAsync(cancellationToken);
                await SeedDemoFiscalProfileAsync(cancellationToken);
                await SeedDemoFixedAssetsAsync(cancellationToken);
                await SeedDemoRemindersAsync(cancellationToken);
                await SeedDemoExpensesAsync(cancellationToken);
                await SeedDemoWorkOrdersAsync(cancellationToken);
                await SeedDemoSmsAsync(cancellationToken);
                await _db.SaveChangesAsync(cancellationToken);

                // Le manifeste lit MAX("Id") en SQL : il suit l'enregistrement des lignes.
                await AddDemoManifestAsync(cancellationToken);
                await _db.SaveChangesAsync(cancellationToken);
                demoSeeded = true;
            }

            // This commit also runs when _demoGraph is null. Nothing was written in that case, so
            // no manifest exists and every later start checks again and skips again while the base
            // holds a patient.
            await transaction.CommitAsync(cancellationToken);
        }

        LogSeedCompleted(demoSeeded);
    }

    /// <summary>Clé (code, année) d'une séquence, en culture invariante.</summary>
    private static string SequenceKey(string code, int year) =>
        code + "|" + year.ToString(CultureInfo.InvariantCulture);

    /// <summary>Clé naturelle d'une règle d'alerte médicamenteuse (INN, INN cible, antécédent cible).</summary>
    private static string MedicationAlertRuleKey(string inn, string? targetInn, MedicalHistoryType? historyType) =>
        InteractionRuleKey(inn, targetInn ?? string.Empty, historyType);

    /// <summary>
    /// Corps d'un modèle SMS déjà en base : remplacés seulement s'ils sont encore ceux d'origine
    /// (<see cref="UpgradeSupersededSmsTemplate"/>) — une saisie de l'utilisateur n'est jamais écrasée.
    /// </summary>
    private static void ApplySmsTemplateBodies(SmsTemplate existing, string bodyFr, string bodyAr) =>
        UpgradeSupersededSmsTemplate(existing, bodyFr, bodyAr);

    /// <summary>
    /// LoggerMessage generates the bodies of these partial methods. Each parameter fills the
    /// placeholder of the same name.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Seed termine (jeu de demonstration pose : {DemoSeeded})")]
    private partial void LogSeedCompleted(bool demoSeeded);

    [LoggerMessage(Level = LogLevel.Warning, Message = "medications.csv : ligne ignoree, {ColumnCount} colonne(s) au lieu de 5")]
    private partial void LogCsvLineSkipped(int columnCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Catalogue M07 : {MedicationCount} medicament(s) importe(s) depuis medications.csv")]
    private partial void LogMedicationsImported(int medicationCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Catalogue M07 : famille d'allergie derivee pour {MedicationCount} medicament(s)")]
    private partial void LogMedicationAllergyFamiliesDerived(int medicationCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : manifeste ecrit ({EntryCount} entree(s))")]
    private partial void LogDemoManifestWritten(int entryCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration patients ignore : la base porte deja un patient")]
    private partial void LogDemoPatientsSkipped();

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {PatientCount} patient(s), {ConsultationCount} consultation(s), {ActCount} acte(s)")]
    private partial void LogDemoPatientsSeeded(int patientCount, int consultationCount, int actCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {RecordCount} etat(s) dentaire(s) sur {PatientCount} patient(s)")]
    private partial void LogDemoToothRecordsSeeded(int recordCount, int patientCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {PlanCount} plan(s) de traitement, {ItemCount} ligne(s), {SessionCount} seance(s)")]
    private partial void LogDemoTreatmentPlansSeeded(int planCount, int itemCount, int sessionCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {AppointmentCount} rendez-vous sur {PractitionerCount} praticien(s), {LinkedSessionCount} seance(s) liee(s)")]
    private partial void LogDemoAppointmentsSeeded(int appointmentCount, int practitionerCount, int linkedSessionCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {EntryCount} entree(s) en salle d'attente dont {WaitingCount} en attente")]
    private partial void LogDemoWaitingQueueSeeded(int entryCount, int waitingCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration creances ignore : pas de graphe, pas de recalcul ou creance deja presente")]
    private partial void LogDemoReceivablesSkipped();

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {ReceivableCount} creance(s), {PaymentCount} paiement(s), {OpenCount} ouverte(s) pour {OutstandingDa} DA")]
    private partial void LogDemoReceivablesSeeded(int receivableCount, int paymentCount, int openCount, decimal outstandingDa);

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {ItemCount} article(s) de stock, {MovementCount} mouvement(s) initial(aux)")]
    private partial void LogDemoStockSeeded(int itemCount, int movementCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration : profil fiscal ignore, un profil existe deja")]
    private partial void LogDemoFiscalProfileSkipped();

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : profil fiscal en vigueur au {EffectiveFrom}")]
    private partial void LogDemoFiscalProfileSeeded(DateOnly effectiveFrom);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration : immobilisations ignorees, le registre n'est pas vide")]
    private partial void LogDemoFixedAssetsSkipped();
    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : 3 immobilisations au registre")]
    private partial void LogDemoFixedAssetsSeeded();

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration stock ignore : la base contient deja des articles")]
    private partial void LogDemoStockSkipped();

    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {ReminderCount} rappel(s) manuel(s) M12")]
    private partial void LogDemoRemindersSeeded(int reminderCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration rappels ignore : la base porte deja un rappel manuel")]
    private partial void LogDemoRemindersSkipped();
    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {SupplierCount} fournisseur(s), {ExpenseCount} depense(s) pour {TotalDa} DA, {TemplateCount} recurrence(s) M08")]
    private partial void LogDemoExpensesSeeded(int supplierCount, int expenseCount, decimal totalDa, int templateCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration depenses ignore : la base porte deja une depense")]
    private partial void LogDemoExpensesSkipped();
    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {LaboratoryCount} laboratoire(s), {WorkOrderCount} bon(s) dont {SettledCount} regle(s) M09")]
    private partial void LogDemoWorkOrdersSeeded(int laboratoryCount, int workOrderCount, int settledCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration laboratoire ignore : la base porte deja un bon")]
    private partial void LogDemoWorkOrdersSkipped();
    [LoggerMessage(Level = LogLevel.Information, Message = "Jeu de demonstration : {MessageCount} SMS M13, aucun en file")]
    private partial void LogDemoSmsSeeded(int messageCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Jeu de demonstration SMS ignore : la base porte deja un message")]
    private partial void LogDemoSmsSkipped();

    /// <summary>
    /// Pose les wilayas absentes de la base, indexées par code.
    /// N'écrase jamais une wilaya déjà en base.
    /// </summary>
    private async Task SeedWilayasAsync(CancellationToken cancellationToken)
    {
        // The wilaya code is the primary key, so existing rows are matched by Id.
        var existing = new HashSet<int>(
            await _db.Wilayas.Select(w => w.Id).ToListAsync(cancellationToken));

        foreach (var (code, nameFr, nameAr) in WilayaRows)
        {
            if (!existing.Contains(code))
            {
                _db.Wilayas.Add(new Wilaya { Id = code, NameFr = nameFr, NameAr = nameAr });
            }
        }
    }

    /// <summary>
    /// Référentiel tarifaire des actes dentaires, prix en DA — un code déjà présent
    /// n'est jamais réécrit.
    /// </summary>
    private async Task SeedDentalActsAsync(CancellationToken cancellationToken)
    {
        // Ordinal comparison means codes that differ only by case are treated as different here.
        var existing = new HashSet<string>(
            await _db.DentalActs.Select(a => a.Code).ToListAsync(cancellationToken),
            StringComparer.Ordinal);
        // All rows added in this run share one timestamp.
        var now = _clock.UtcNow;

        foreach (var (code, labelFr, labelAr, category, price) in DentalActRows)
        {
            if (!existing.Contains(code))
            {
                _db.DentalActs.Add(new DentalAct
                {
                    Code = code, LabelFr = labelFr, LabelAr = labelAr,
                    Category = category, Price = price, CreatedAtUtc = now,
                });
            }
        }
    }

    /// <summary>
    /// Paramètres fiscaux de l'exercice seedé, valeurs de l'annexe 06 §6.4 —
    /// ne remplace pas un paramètre déjà saisi pour la même date d'effet.
    /// </summary>
    private async Task SeedTaxParametersAsync(CancellationToken cancellationToken)
    {
        // Only codes already stored at FiscalSeedStartDate count. A code that exists only for
        // another date still gets a new row at this date.
        var existing = new HashSet<string>(
            await _db.TaxParameters
                .Where(t => t.StartDate == FiscalSeedStartDate)
                .Select(t => t.Code)
                .ToListAsync(cancellationToken),
            StringComparer.Ordinal);
        var now = _clock.UtcNow;

        foreach (var (code, value, unit) in TaxParameterRows)
        {
            if (!existing.Contains(code))
            {
                _db.TaxParameters.Add(new TaxParameter
                {
                    Code = code,
                    Value = value,
                    Unit = unit,
                    StartDate = FiscalSeedStartDate,
                    Comment = "Seed initial 06 §6.4 — modifiable dans M18 (C-10)",
                    CreatedAtUtc = now,
                });
            }
        }
    }

    /// <summary>
    /// Barème IRG de l'exercice seedé — posé seulement si aucune tranche n'existe
    /// déjà pour la même date d'effet.
    /// </summary>
    private async Task SeedIrgBracketsAsync(CancellationToken cancellationToken)
    {
        // This is all or nothing. If even one bracket exists for FiscalSeedStartDate, none of the
        // rows are added, so a partial scale is never completed.
        var hasActiveBracket = await _db.IrgBrackets
            .AnyAsync(i => i.StartDate == FiscalSeedStartDate, cancellationToken);
        if (hasActiveBracket)
        {
            return;
        }

        var now = _clock.UtcNow;
        foreach (var (lowerBound, upperBound, rate) in IrgBracketRows)
        {
            _db.IrgBrackets.Add(new IrgBracket
            {
                LowerBound = lowerBound,
                UpperBound = upperBound,
                Rate = rate,
                StartDate = FiscalSeedStartDate,
                CreatedAtUtc = now,
            });
        }
    }

    /// <summary>
    /// Gabarits d'échéances, avec leur délai de préavis par défaut (7 jours).
    /// Un code déjà présent n'est jamais réécrit.
    /// </summary>
    private async Task SeedDeadlineRulesAsync(CancellationToken cancellationToken)
    {
        var existing = new HashSet<string>(
            await _db.DeadlineRules.Select(r => r.Code).ToListAsync(cancellationToken),
            StringComparer.Ordinal);

        foreach (var (code, labelFr, labelAr, periodicity, day, month, regime) in DeadlineRuleRows)
        {
            if (!existing.Contains(code))
            {
                // Every rule is created with a lead time of 7 days. Rules already stored keep
                // whatever lead time they have.
                _db.DeadlineRules.Add(new DeadlineRule
                {
                    Code = code,
                    LabelFr = labelFr,
                    LabelAr = labelAr,
                    Periodicity = periodicity,
                    Day = day,
                    Month = month,
                    ApplicableRegime = regime,
                    DefaultLeadDays = 7,
                });
            }
        }
    }

    /// <summary>
    /// Catégories de charges système (<c>IsSystem</c>), ordonnées dans l'ordre de la liste.
    /// </summary>
    private async Task SeedExpenseCategoriesAsync(CancellationToken cancellationToken)
    {
        // Presence is keyed on LabelFr. A system category whose French label was changed in the
        // base no longer matches, so a new row with the listed label is added.
        var existing = new HashSet<string>(
            await _db.ExpenseCategories.Select(c => c.LabelFr).ToListAsync(cancellationToken),
            StringComparer.Ordinal);

        var order = 0;
        foreach (var (labelFr, labelAr, deductibleByDefault) in ExpenseCategoryRows)
        {
            // The counter advances before the existence check, so DisplayOrder is the 1-based
            // position in ExpenseCategoryRows even when earlier rows are skipped. The third row
            // gets 3 whether or not rows 1 and 2 were added in this run.
            order++;
            if (!existing.Contains(labelFr))
            {
                _db.ExpenseCategories.Add(new ExpenseCategory
                {
                    LabelFr = labelFr,
                    LabelAr = labelAr,
                    IsDeductibleByDefault = deductibleByDefault,
                    DisplayOrder = order,
                    IsSystem = true,
                });
            }
        }
    }

    /// <summary>
    /// Réglages clé/valeur par défaut — ne remplace jamais une clé déjà saisie.
    /// </summary>
    private async Task SeedSettingsAsync(CancellationToken cancellationToken)
    {
        var existing = new HashSet<string>(
            await _db.Settings.Select(s => s.Key).ToListAsync(cancellationToken),
            StringComparer.Ordinal);
        var now = _clock.UtcNow;

        foreach (var (key, value) in SettingRows)
        {
            if (!existing.Contains(key))
            {
                // Only missing keys are added. A stored value is never replaced, even when the
                // listed default changes.
                _db.Settings.Add(new Setting { Key = key, Value = value, UpdatedAtUtc = now });
            }
        }
    }

    /// <summary>
    /// Clés de réglages posées par le jeu de démonstration.
    /// </summary>
    public static IReadOnlyList<string> DemoSettingKeys { get; } =
    [
        SettingKeys.DemoDataRequested,
        SettingKeys.CabinetName,
        SettingKeys.CabinetPhone,
        SettingKeys.CabinetEmail,
        SettingKeys.CabinetAddress,
        SettingKeys.CabinetNif,
    ];

    /// <summary>
    /// Coordonnées du cabinet de démonstration — jamais écrasées si la clé
    /// existe déjà dans les réglages.
    /// </summary>
    private async Task SeedDemoCabinetIdentityAsync(CancellationToken cancellationToken)
    {
        // The filter uses DemoSettingKeys, so only keys in that list count as already present.
        var existing = new HashSet<string>(
            await _db.Settings.Where(s => DemoSettingKeys.Contains(s.Key)).Select(s => s.Key).ToListAsync(cancellationToken),
            StringComparer.Ordinal);
        var now = _clock.UtcNow;

        foreach (var (key, value) in DemoCabinetRows)
        {
            if (!existing.Contains(key))
            {
                _db.Settings.Add(new Setting { Key = key, Value = value, UpdatedAtUtc = now });
            }
        }
    }

    /// <summary>
    /// Modèles SMS (M13) identifiés par un code stable : un modèle absent est créé,
    /// un modèle existant reçoit les corps via <see cref="ApplySmsTemplateBodies"/>.
    /// </summary>
    private async Task SeedSmsTemplatesAsync(CancellationToken cancellationToken)
    {
        // The templates are loaded tracked, so body changes made by ApplySmsTemplateBodies are
        // written by the save that follows the reference data. ToDictionary throws if two stored
        // templates share a code.
        var existingByCode = (await _db.SmsTemplates.ToListAsync(cancellationToken))
            .ToDictionary(t => t.Code, StringComparer.Ordinal);
        var now = _clock.UtcNow;

        foreach (var (code, name, bodyFr, bodyAr) in SmsTemplateRows)
        {
            // Matching is on Code only. Name is set only when a template is created and is never
            // updated here.
            if (existingByCode.TryGetValue(code, out var existing))
            {
                ApplySmsTemplateBodies(existing, bodyFr, bodyAr);
            }
            else
            {
                _db.SmsTemplates.Add(new SmsTemplate
                {
                    Code = code,
                    Name = name,
                    BodyFr = bodyFr,
                    BodyAr = bodyAr,
                    CreatedAtUtc = now,
                });
            }
        }
    }

    /// <summary>
    /// Compte admin par défaut, rattaché au premier praticien (créé s'il n'en existe aucun).
    /// </summary>
    private async Task SeedAdminUserAsync(CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow;

        // The lowest Id counts as "first". A practitioner added just above has no Id yet, so this
        // query never returns it.
        var practitioner = await _db.Practitioners
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (practitioner is null)
        {
            practitioner = new Practitioner
            {
                FullName = "Praticien par défaut",
                CreatedAtUtc = now,
            };
            _db.Practitioners.Add(practitioner);
        }

        // Only the username is checked. An existing admin keeps its current hash, role and
        // practitioner, and the password is never reset to AdminPassword.
        var adminExists = await _db.Users.AnyAsync(u => u.Username == AdminUsername, cancellationToken);
        if (!adminExists)
        {
            // The navigation is used rather than PractitionerId. The practitioner may have been
            // added just above with no Id yet, and EF sets the foreign key when it saves.
            _db.Users.Add(new User
            {
                Username = AdminUsername,
                PasswordHash = _passwordHasher.Hash(AdminPassword),
                FullName = "Administrateur",
                Role = UserRole.Admin,
                Practitioner = practitioner,
                PreferredLanguage = Language.Fr,
                PreferredTheme = Theme.Light,
                ForcePasswordChange = true,
                CreatedAtUtc = now,
            });
        }
    }

    /// <summary>
    /// Comptes de démonstration (un par rôle métier) — posés seulement quand un jeu de
    /// démonstration a été généré. Les comptes sans praticien propre n'en reçoivent aucun.
    /// </summary>
    public static IReadOnlyList<(string Username, string FullName, UserRole Role, bool NeedsPractitioner)>
        DemoAccountRows { get; } =
        [
            ("dentiste.demo", "Dr. Dentiste Démo", UserRole.Dentist, true),
            ("secretaire.demo", "Secrétaire Démo", UserRole.Secretary, false),
            ("medecin1.demo", "Dr. Médecin Démo", UserRole.Medecin, true),
        ];

    private async Task SeedDemoUsersAsync(CancellationToken cancellationToken)
    {
        if (_demoGraph is null)
        {
            return;
        }

        var now = _clock.UtcNow;
        // This is null only if no practitioner is stored. Accounts that need one would then get no
        // practitioner instead of failing.
        var practitioner = await _db.Practitioners.OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);

        foreach (var (username, fullName, role, needsPractitioner) in DemoAccountRows)
        {
            // There is one query per account. Existing usernames are left untouched, including
            // their passwords.
            var exists = await _db.Users.AnyAsync(u => u.Username == username, cancellationToken);
            if (!exists)
            {
                _db.Users.Add(new User
                {
                    Username = username,
                    PasswordHash = _passwordHasher.Hash(DemoPassword),
                    FullName = fullName,
                    Role = role,
                    PractitionerId = needsPractitioner ? practitioner?.Id : null,
                    PreferredLanguage = Language.Fr,
                    PreferredTheme = Theme.Light,
                    ForcePasswordChange = false,
                    CreatedAtUtc = now,
                });
            }
        }
    }

    /// <summary>
    /// Charge le catalogue <c>medications.csv</c> embarqué dans la table des médicaments.
    /// Idempotent : une ligne déjà présente sur la clé naturelle (nom commercial, forme,
    /// dosage) n'est jamais réécrite.
    /// </summary>
    private async Task SeedMedicationsFromCsvAsync(CancellationToken cancellationToken)
    {
        var existingKeys = new HashSet<string>(
            await _db.Medications
                .Select(m => m.CommercialName + "|" + m.Form + "|" + m.Strength)
                .ToListAsync(cancellationToken),
            StringComparer.Ordinal);

        // A missing resource stops the whole seed before any medication is added.
        var stream = typeof(DbSeeder).Assembly.GetManifestResourceStream(MedicationsResourceName)
            ?? throw new InvalidOperationException("Ressource embarquée introuvable : SelvoMex.Data.Seed.medications.csv (SelvoMex.Data.csproj, Seed/*.csv)");
        var added = 0;

        // The stream is disposed after the reader. Disposing the stream is not tied to the
        // caller's synchronisation context.
        await using (stream.ConfigureAwait(false))
        {
            // Without a BOM the file is read as UTF-8.
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var isHeader = true;
            string? line;
            while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
            {
                // The first line is always treated as the header and skipped, whatever it
                // contains.
                if (isHeader)
                {
                    isHeader = false;
                    continue;
                }

                // Blank lines are skipped silently and do not produce a warning.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // This is a plain split with no quote handling. A line with more than five columns
                // is accepted and the extra columns are ignored. Only lines with fewer than five
                // columns are logged and skipped.
                var columns = line.Split(';');
                if (columns.Length < 5)
                {
                    LogCsvLineSkipped(columns.Length);
                    continue;
                }

                // The key uses columns 0, 2 and 3, the same shape as the keys loaded above. Add
                // returning false also drops a later line of the file with the same key, so the
                // first occurrence wins.
                var key = columns[0] + "|" + columns[2] + "|" + columns[3];
                if (existingKeys.Add(key))
                {
                    _db.Medications.Add(new Medication
                    {
                        CommercialName = columns[0],
                        Inn = columns[1],
                        Form = columns[2],
                        Strength = columns[3],
                        Packaging = string.IsNullOrWhiteSpace(columns[4]) ? null : columns[4],
                        AllergyFamily = ResolveAllergyFamily(columns[1]),
                    });
                    // Counts medications queued in this run. They are stored by the save that
                    // follows the reference data.
                    added++;
                }
            }
        }

        // The count covers only rows added in this run. It is 0 on a run where every line already
        // exists.
        LogMedicationsImported(added);
    }

    /// <summary>
    /// Dérive <c>AllergyFamily</c> pour les médicaments sans famille renseignée ;
    /// les valeurs déjà saisies ne sont jamais écrasées.
    /// </summary>
    private async Task DeriveMedicationAllergyFamiliesAsync(CancellationToken cancellationToken)
    {
        // Null and empty values both count as missing. A whitespace-only value is kept as it is.
        var medications = await _db.Medications
            .Where(m => m.AllergyFamily == null || m.AllergyFamily == "")
            .ToListAsync(cancellationToken);

        var derived = 0;
        foreach (var medication in medications)
        {
            var family = ResolveAllergyFamily(medication.Inn);
            // A medication with no matching keyword keeps its missing value and is checked again
            // on every run.
            if (family is not null)
            {
                medication.AllergyFamily = family;
                derived++;
            }
        }

        // The count covers only medications that received a family, not all those that were
        // examined.
        LogMedicationAllergyFamiliesDerived(derived);
    }

    /// <summary>
    /// Familles d'allergie d'une substance, séparées par <c>AllergyFamilySeparator</c> —
    /// une molécule peut cumuler plusieurs familles ; <c>null</c> si aucun mot-clé ne correspond.
    /// </summary>
    public static string? ResolveAllergyFamily(string inn)
    {
        var norm = NormalizeSubstance(inn);
        List<string>? families = null;

        foreach (var (normalizedKeyword, family) in NormalizedAllergyFamilyRows)
        {
            // The match is an ordinal substring test on both sides after normalisation. A keyword
            // found anywhere in the substance name matches, so a mixture can match several rows.
            if (norm.Contains(normalizedKeyword, StringComparison.Ordinal))
            {
                families ??= new List<string>(2);
                // Several keywords can map to the same family. It is listed once, in the order of
                // NormalizedAllergyFamilyRows. Keywords for families X and Y give "X; Y".
                if (!families.Contains(family, StringComparer.Ordinal))
                {
                    families.Add(family);
                }
            }
        }

        if (families is not null)
        {
            return string.Join(AllergyFamilySeparator, families);
        }

        // null rather than an empty string, so callers can tell "no family" apart from a stored
        // value.
        return null;
    }
}
