/*
 * Builds, in one static constructor, the fixed tables that the DbSeeder seeding passes read. There
 * are two kinds: pure reference data (wilayas, dental act prices, tax parameters, IRG brackets,
 * deadline templates, expense categories, sequence codes, settings, SMS templates, role access)
 * and the demonstration data set. Demo rows point at one another by array position, such as
 * PatientIndex, ConsultationIndex, PerformedActRow and InstallmentIndex. They also point by text
 * keys, such as act codes, category labels, supplier and laboratory names and template codes, so
 * moving, removing or renaming a row quietly changes what other rows point at. Three tables are
 * computed from earlier ones, which fixes the order of assignments.
 */
using System;
using System.Linq;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Data.Seeding;

/// <summary>
/// Initialise la base au premier démarrage, de façon idempotente (FC-031).
/// </summary>
/// <remarks>
/// <para>
/// Appelé par <c>SelvoMexHostedService</c> après <c>MigrateAsync</c>, jamais depuis une migration :
/// le démarrage reste toujours possible sans les capacités d'écriture du pilote en ressource dynamique.
/// </para>
/// <para>
/// Périmètre en deux temps (décision d'audit du 15/08) :
/// <list type="bullet">
///   <item><b>Référentiels purs</b>, câblés et indispensables telles qu'ils sont : codes de séquence annuels,
///   paramètres fiscaux — ils restent seuls quand <see cref="InfrastructureOptions.IncludeDemoData"/>
///   décoche le jeu de démonstration ;</item>
///   <item><b>Jeu de démonstration</b> (troisième passe, <see cref="SeedDemoDataAsync"/>, activée par
///   défaut en développement) : fiche du cabinet, comptes de démonstration et les registres fonctionnels
///   câblés peuplés de quelques lignes cohérentes, pour que l'application affiche autre chose que des
///   écrans vides au premier lancement. Le M07 est amorcé à part (<see cref="SeedMedicationCatalogAsync"/>)
///   parce qu'il demande, en plus d'une donnée, un moteur de dérivation que le pilote de développement ne
///   peut pas porter.</item>
/// </list>
/// </para>
/// <para>
/// Le jeu de démonstration (troisième passe) est distinct du <em>bootstrap de chaîne</em>
/// <c>ComptabiliteDemoSeeder</c> (06-TD §6) : ce dernier ne peuple que le grand livre, et
/// <see cref="AccountingEntryWriter"/> y a besoin d'un <c>ExpenseEntry</c> sur la même chaîne
/// de hachage, que les journées de démonstration du métier ne satisfont pas.
/// </para>
/// </remarks>
public sealed partial class DbSeeder
{
    /// <summary>Tables peuplées par le jeu de démonstration, dans l'ordre où une purge doit les vider (dépendants d'abord).</summary>
    public static IReadOnlyList<string> DemoTablesInDeletionOrder { get; }

    /// <summary>Les 58 wilayas : code (clé primaire), nom français, nom arabe.</summary>
    private static readonly (int Code, string NameFr, string NameAr)[] WilayaRows;

    /// <summary>Référentiel tarifaire des actes dentaires, prix en DA.</summary>
    private static readonly (string Code, string LabelFr, string LabelAr, ActCategory Category, decimal Price)[] DentalActRows;

    /// <summary>Date d'effet des paramètres fiscaux et du barème IRG seedés.</summary>
    private static readonly DateOnly FiscalSeedStartDate;

    /// <summary>Paramètres fiscaux de l'annexe 06 §6.4.</summary>
    private static readonly (string Code, decimal Value, TaxParameterUnit Unit)[] TaxParameterRows;

    /// <summary>Barème IRG annuel : borne basse, borne haute (ouverte si <c>null</c>), taux en %.</summary>
    private static readonly (decimal LowerBound, decimal? UpperBound, double Rate)[] IrgBracketRows;

    /// <summary>Gabarits d'échéances fiscales et sociales.</summary>
    private static readonly (string Code, string LabelFr, string LabelAr, DeadlinePeriodicity Periodicity, int Day, int? Month, TaxRegime? Regime)[] DeadlineRuleRows;

    /// <summary>Catégories de charges système, dans l'ordre d'affichage.</summary>
    private static readonly (string LabelFr, string LabelAr, bool IsDeductibleByDefault)[] ExpenseCategoryRows;

    /// <summary>Codes des séquences remises à 1 chaque année.</summary>
    private static readonly string[] YearlySequenceCodes;

    /// <summary>Réglages clé/valeur par défaut.</summary>
    private static readonly (string Key, string Value)[] SettingRows;

    /// <summary>Coordonnées du cabinet de démonstration.</summary>
    private static readonly (string Key, string Value)[] DemoCabinetRows;

    /// <summary>Modèles SMS (M13) : code stable, nom, corps français, corps arabe.</summary>
    private static readonly (string Code, string Name, string BodyFr, string BodyAr)[] SmsTemplateRows;

    /// <summary>Corps d'origine des modèles SMS, remplacés tant que l'utilisateur ne les a pas modifiés.</summary>
    private static readonly (string Code, string BodyFr, string BodyAr)[] SupersededSmsTemplateRows;

    /// <summary>Accès du rôle médecin aux modules M01 à M18.</summary>
    private static readonly AccessLevel[] DoctorAccessByModule;

    /// <summary>Accès du rôle secrétaire aux modules M01 à M18.</summary>
    private static readonly AccessLevel[] SecretaryAccessByModule;

    /// <summary>Règles d'alerte médicamenteuse : interaction (INN cible) ou antécédent (type cible).</summary>
    private static readonly (string Inn, string? TargetInn, MedicalHistoryType? TargetHistoryType, AlertSeverity Severity, string MessageFr, string MessageAr)[] MedicationAlertRuleRows;

    /// <summary>Règles du calculateur de doses pédiatriques (RG-M04-011).</summary>
    private static readonly (string Inn, AdministrationRoute Route, string ConcentrationLabel, double ConcentrationMgPerMl, double MinWeightKg, double MaxWeightKg, double MgPerKgPerDayMin, double MgPerKgPerDayMax, int DosesPerDay, double MaxMgPerDay)[] DoseCalculatorRuleRows;

    /// <summary>Mot-clé de substance → famille d'allergie.</summary>
    private static readonly (string Keyword, string Family)[] AllergyFamilyRows;

    /// <summary><see cref="AllergyFamilyRows"/> aux mots-clés normalisés (minuscules, sans accents).</summary>
    private static readonly (string NormalizedKeyword, string Family)[] NormalizedAllergyFamilyRows;

    /// <summary>Patients de démonstration.</summary>
    private static readonly (string LastName, string FirstName, Gender Gender, int AgeYears, int BirthMonth, int BirthDay, string Phone, int WilayaId, string? BloodType, string? Notes)[] DemoPatientRows;

    /// <summary>Antécédents des patients de démonstration.</summary>
    private static readonly (int PatientIndex, MedicalHistoryType Type, string Label, bool IsCritical, string? Notes)[] DemoMedicalHistoryRows;

    /// <summary>Consultations de démonstration, datées en jours avant aujourd'hui.</summary>
    private static readonly (int PatientIndex, int DaysAgo, string Reason, int? CausalToothNumber, string? Observation)[] DemoConsultationRows;

    /// <summary>Actes réalisés de démonstration, par consultation.</summary>
    private static readonly (int ConsultationIndex, string ActCode, int? ToothNumber, decimal Fee, decimal Discount)[] DemoPerformedActRows;

    /// <summary>États dentaires relevés pendant une consultation de démonstration.</summary>
    private static readonly (int ConsultationIndex, int ToothNumber, ToothState State, TimeOnly At)[] DemoToothRecordRows;

    /// <summary>États dentaires relevés hors consultation (note rapide).</summary>
    private static readonly (int PatientIndex, int ToothNumber, ToothState State, int DaysAgo, TimeOnly At)[] DemoStandaloneToothRecordRows;

    /// <summary>Lignes du plan de traitement en brouillon.</summary>
    private static readonly (string ActCode, int? ToothNumber)[] DemoDraftPlanItemRows;

    /// <summary>Séances du plan de traitement en cours.</summary>
    private static readonly (int SequenceNumber, string Label, bool IsDone)[] DemoInProgressSessionRows;

    /// <summary>Lignes du plan en cours : séance, et ligne d'acte réalisé (<see cref="DemoPerformedActRows"/>) le cas échéant.</summary>
    private static readonly (string ActCode, int? ToothNumber, int SessionSequenceNumber, int? PerformedActRow)[] DemoInProgressPlanItemRows;

    /// <summary>Jours ouvrés du cabinet (dimanche à jeudi).</summary>
    private static readonly DayOfWeek[] DemoWorkingDays;

    /// <summary>Rendez-vous de démonstration, décalés en jours ouvrés.</summary>
    private static readonly (int DaysOffset, TimeOnly At, int Minutes, int PatientIndex, AppointmentStatus Status, string Reason, bool ReminderOptIn)[] DemoAppointmentRows;

    /// <summary>Salle d'attente du jour, minutes mises à l'échelle de l'heure courante.</summary>
    private static readonly (int PatientIndex, int ArrivalMinuteOffset, int? CalledMinuteOffset, int? StartedMinuteOffset, int? DoneMinuteOffset, WaitingStatus Status, bool IsEmergency, bool LinkedToToday)[] DemoWaitingQueueRows;

    /// <summary>Index des patients de démonstration porteurs d'au moins un acte facturé.</summary>
    private static readonly int[] DemoBilledPatientIndexes;

    /// <summary>Versements de l'échéancier de démonstration.</summary>
    private static readonly (int DayOffset, decimal Amount)[] DemoInstallmentRows;

    /// <summary>Heure des paiements de démonstration.</summary>
    private static readonly TimeOnly DemoPaymentTime;

    /// <summary>Paiements de démonstration (versement de l'échéancier le cas échéant).</summary>
    private static readonly (int PatientIndex, int DaysAgo, decimal Amount, PaymentMethod Method, int? InstallmentIndex)[] DemoPaymentRows;

    /// <summary>Heure des mouvements de stock initiaux.</summary>
    private static readonly TimeOnly DemoStockTime;

    /// <summary>Articles de stock de démonstration.</summary>
    private static readonly (string Name, StockItemCategory Category, string Unit, double Quantity, double AlertThreshold, int? ExpiryDaysFromToday, decimal? UnitCost, bool IsActive)[] DemoStockRows;

    /// <summary>Rappels manuels de démonstration (M12).</summary>
    private static readonly (int DueDateOffset, int LeadDays, ReminderCategory Category, string Title, bool IsDone)[] DemoReminderRows;

    /// <summary>Fournisseurs de démonstration.</summary>
    private static readonly (string Name, string? Phone, bool IsActive)[] DemoSupplierRows;

    /// <summary>Dépenses de démonstration (M08).</summary>
    private static readonly (int DaysAgo, string CategoryLabel, string Label, decimal AmountTtc, string? SupplierName, string? PieceRef, bool IsDeductible)[] DemoExpenseRows;

    /// <summary>Dépenses récurrentes de démonstration.</summary>
    private static readonly (string Label, decimal AmountTtc, int DayOfMonth, string CategoryLabel)[] DemoRecurringRows;

    /// <summary>Laboratoires de prothèse de démonstration.</summary>
    private static readonly (string Name, string? Phone, bool IsActive)[] DemoLaboratoryRows;

    /// <summary>Bons de travaux de démonstration (M09), dates en jours avant aujourd'hui.</summary>
    private static readonly (int PatientIndex, string LaboratoryName, string Type, string? Material, string? Shade, string? Teeth, decimal Cost,
        WorkOrderStatus Status, int CreatedDaysAgo, int? ImpressionDaysAgo, int PromisedDaysAgo, int? SentDaysAgo, int? ReceivedDaysAgo, int? PlacedDaysAgo,
        bool IsLinked, int ExpenseDaysAgo, string? CancelReason)[] DemoWorkOrderRows;

    /// <summary>Historique SMS de démonstration (M13).</summary>
    private static readonly (int PatientIndex, string TemplateCode, string Body, SmsStatus Status, int RetryCount, string? FailureReason, int DaysAgo)[] DemoSmsRows;

    /// <summary>Centimes par dinar.</summary>
    private static readonly decimal CentimesPerDinar;

    /// <summary>
    /// Runs once, before any static member of DbSeeder is first used, and assigns every table here.
    /// Fields not yet assigned are still null while it runs, so the derived assignments
    /// (DemoSettingKeys, NormalizedAllergyFamilyRows, DemoBilledPatientIndexes) must stay below
    /// their sources. Moving one above would throw and surface as a TypeInitializationException,
    /// leaving the type unusable for the rest of the process. Helpers it calls, such as
    /// NormalizeSubstance, also run during type initialisation and can only rely on fields already
    /// assigned.
    /// </summary>
    static DbSeeder()
    {
        // Dependents come before the tables they point at. PerformedAct and ToothRecord precede
        // Consultation, TreatmentPlanItem and TreatmentSession precede TreatmentPlan, and Payment
        // and Installment precede PaymentSchedule. Patient comes last because most other entries
        // hang off it. A new demo table must go above every table it references and below every
        // table that references it; otherwise a purge following this list could try to delete rows
        // that another table still points at.
        DemoTablesInDeletionOrder =
        [
            "FiscalEvent", "FixedAsset", "G50Line", "Declaration", "FiscalProfile", "InvoiceLine", "Invoice",
            "MedicalHistory", "Notification", "PatientImage", "PrescriptionLine", "Prescription", "PrintableDocument",
            "QuoteLine", "Quote", "Reminder", "RevenueEntry", "Payment", "Installment", "PaymentSchedule", "Receivable",
            "SmsMessage", "StockMovement", "StockTakeLine", "StockItem", "ToothRecord", "TreatmentPlanItem",
            "PerformedAct", "Consultation", "WaitingQueueEntry", "WorkOrder", "ExpenseEntry", "TreatmentSession",
            "Appointment", "TreatmentPlan", "Patient",
        ];

        // Each code equals its array position plus one (Adrar at index 0 has code 1), running from
        // 1 to 58 without gaps. The code itself is the primary key, so these values must not be
        // renumbered once stored. DemoPatientRows.WilayaId holds one of these codes (16, 31, 25
        // and so on), not an array index. Every row carries both a French and an Arabic name, so
        // either display language has a label.
        WilayaRows =
        [
            (1, "Adrar", "أدرار"),
            (2, "Chlef", "الشلف"),
            (3, "Laghouat", "الأغواط"),
            (4, "Oum El Bouaghi", "أم البواقي"),
            (5, "Batna", "باتنة"),
            (6, "Béjaïa", "بجاية"),
            (7, "Biskra", "بسكرة"),
            (8, "Béchar", "بشار"),
            (9, "Blida", "البليدة"),
            (10, "Bouira", "البويرة"),
            (11, "Tamanrasset", "تمنراست"),
            (12, "Tébessa", "تبسة"),
            (13, "Tlemcen", "تلمسان"),
            (14, "Tiaret", "تيارت"),
            (15, "Tizi Ouzou", "تيزي وزو"),
            (16, "Alger", "الجزائر"),
            (17, "Djelfa", "الجلفة"),
            (18, "Jijel", "جيجل"),
            (19, "Sétif", "سطيف"),
            (20, "Saïda", "سعيدة"),
            (21, "Skikda", "سكيكدة"),
            (22, "Sidi Bel Abbès", "سيدي بلعباس"),
            (23, "Annaba", "عنابة"),
            (24, "Guelma", "قالمة"),
            (25, "Constantine", "قسنطينة"),
            (26, "Médéa", "المدية"),
            (27, "Mostaganem", "مستغانم"),
            (28, "M'Sila", "المسيلة"),
            (29, "Mascara", "معسكر"),
            (30, "Ouargla", "ورقلة"),
            (31, "Oran", "وهران"),
            (32, "El Bayadh", "البيض"),
            (33, "Illizi", "إليزي"),
            (34, "Bordj Bou Arréridj", "برج بوعريريج"),
            (35, "Boumerdès", "بومرداس"),
            (36, "El Tarf", "الطارف"),
            (37, "Tindouf", "تندوف"),
            (38, "Tissemsilt", "تيسمسيلت"),
            (39, "El Oued", "الوادي"),
            (40, "Khenchela", "خنشلة"),
            (41, "Souk Ahras", "سوق أهراس"),
            (42, "Tipaza", "تيبازة"),
            (43, "Mila", "ميلة"),
            (44, "Aïn Defla", "عين الدفلى"),
            (45, "Naâma", "النعامة"),
            (46, "Aïn Témouchent", "عين تموشنت"),
            (47, "Ghardaïa", "غرداية"),
            (48, "Relizane", "غليزان"),
            (49, "Timimoun", "تيميمون"),
            (50, "Bordj Badji Mokhtar", "برج باجي مختار"),
            (51, "Ouled Djellal", "أولاد جلال"),
            (52, "Béni Abbès", "بني عباس"),
            (53, "In Salah", "عين صالح"),
            (54, "In Guezzam", "عين قزام"),
            (55, "Touggourt", "تقرت"),
            (56, "Djanet", "جانت"),
            (57, "El M'Ghair", "المغير"),
            (58, "El Meniaa", "المنيعة"),
        ];

        // Act codes are text keys: DemoPerformedActRows, DemoDraftPlanItemRows and
        // DemoInProgressPlanItemRows name acts by these strings, so renaming a code here leaves
        // those rows pointing at nothing. The prefix follows ActCategory: DC rows are
        // Conservative, ODF Orthodontics, PARO Periodontics, PATHO OralSurgery, PRO Prosthodontics
        // and IMP Implantology. Numbering restarts at 001 within each prefix. Price is the
        // catalogue price in dinars as a decimal; the demo performed acts reuse it, for example
        // DC-011 at 7000.
        DentalActRows =
        [
            ("DC-001", "Consultation dentaire", "فحص الأسنان", ActCategory.Conservative, 500m),
            ("DC-002", "Obturation composite 1 face", "حشوة كومبوزيت وجه واحد", ActCategory.Conservative, 2000m),
            ("DC-003", "Obturation composite 2 faces", "حشوة كومبوزيت وجهان", ActCategory.Conservative, 2500m),
            ("DC-004", "Obturation composite 3 faces", "حشوة كومبوزيت ثلاثة أوجه", ActCategory.Conservative, 3000m),
            ("DC-005", "Obturation amalgame", "حشوة ملغم", ActCategory.Conservative, 1500m),
            ("DC-006", "Obturation verre ionomère", "حشوة زجاجية شاردية", ActCategory.Conservative, 1800m),
            ("DC-007", "Coiffage pulpaire", "تغطية اللب", ActCategory.Conservative, 1000m),
            ("DC-008", "Pulpotomie (dent temporaire)", "بتر اللب لسن مؤقت", ActCategory.Conservative, 1500m),
            ("DC-009", "Traitement endodontique incisive/canine", "علاج عصب قاطع أو ناب", ActCategory.Conservative, 4000m),
            ("DC-010", "Traitement endodontique prémolaire", "علاج عصب ضاحك", ActCategory.Conservative, 5000m),
            ("DC-011", "Traitement endodontique molaire", "علاج عصب رحى", ActCategory.Conservative, 7000m),
            ("DC-012", "Reprise de traitement endodontique", "إعادة علاج العصب", ActCategory.Conservative, 8000m),
            ("DC-013", "Reconstitution coronaire sur pivot", "ترميم تاجي على وتد", ActCategory.Conservative, 5000m),
            ("DC-014", "Scellement de sillons", "سد الشقوق الوقائي", ActCategory.Conservative, 1000m),
            ("DC-015", "Traitement d'urgence (drainage pulpaire)", "علاج استعجالي للألم", ActCategory.Conservative, 1500m),
            ("DC-016", "Blanchiment dentaire (deux arcades)", "تبييض الأسنان", ActCategory.Conservative, 15000m),
            ("ODF-001", "Bilan orthodontique", "دراسة تقويمية", ActCategory.Orthodontics, 3000m),
            ("ODF-002", "Appareil amovible (par arcade)", "جهاز تقويم متحرك", ActCategory.Orthodontics, 15000m),
            ("ODF-003", "Traitement multi-attaches (par semestre)", "تقويم ثابت (سداسي)", ActCategory.Orthodontics, 30000m),
            ("ODF-004", "Contention fixe", "تثبيت التقويم", ActCategory.Orthodontics, 8000m),
            ("ODF-005", "Disjoncteur", "موسع الفك", ActCategory.Orthodontics, 20000m),
            ("ODF-006", "Activateur de croissance", "جهاز وظيفي", ActCategory.Orthodontics, 18000m),
            ("ODF-007", "Mainteneur d'espace", "حافظ مسافة", ActCategory.Orthodontics, 8000m),
            ("ODF-008", "Réparation d'appareil orthodontique", "إصلاح جهاز التقويم", ActCategory.Orthodontics, 3000m),
            ("PARO-001", "Détartrage complet (deux arcades)", "تنظيف الجير للفكين", ActCategory.Periodontics, 3000m),
            ("PARO-002", "Surfaçage radiculaire (par quadrant)", "تسوية الجذور (ربع فك)", ActCategory.Periodontics, 4000m),
            ("PARO-003", "Gingivectomie (par sextant)", "قص اللثة", ActCategory.Periodontics, 6000m),
            ("PARO-004", "Lambeau d'assainissement (par quadrant)", "شريحة لثوية", ActCategory.Periodontics, 10000m),
            ("PARO-005", "Attelle de contention parodontale", "جبيرة لثوية", ActCategory.Periodontics, 8000m),
            ("PARO-006", "Greffe gingivale", "ترقيع اللثة", ActCategory.Periodontics, 15000m),
            ("PARO-007", "Élongation coronaire", "تطويل التاج", ActCategory.Periodontics, 8000m),
            ("PARO-008", "Curetage parodontal", "تجريف لثوي", ActCategory.Periodontics, 3000m),
            ("PATHO-001", "Extraction simple", "قلع بسيط", ActCategory.OralSurgery, 1500m),
            ("PATHO-002", "Extraction dent temporaire", "قلع سن مؤقت", ActCategory.OralSurgery, 800m),
            ("PATHO-003", "Extraction complexe (séparation de racines)", "قلع معقد", ActCategory.OralSurgery, 3000m),
            ("PATHO-004", "Extraction chirurgicale dent de sagesse", "قلع جراحي لضرس العقل", ActCategory.OralSurgery, 8000m),
            ("PATHO-005", "Dégagement de dent incluse", "كشف سن منطمر", ActCategory.OralSurgery, 10000m),
            ("PATHO-006", "Drainage d'abcès", "بزل خراج", ActCategory.OralSurgery, 2000m),
            ("PATHO-007", "Traitement d'alvéolite", "علاج التهاب السنخ", ActCategory.OralSurgery, 1000m),
            ("PATHO-008", "Résection apicale", "استئصال ذروة الجذر", ActCategory.OralSurgery, 10000m),
            ("PATHO-009", "Énucléation de kyste", "استئصال كيس", ActCategory.OralSurgery, 12000m),
            ("PATHO-010", "Frénectomie", "قص اللجام", ActCategory.OralSurgery, 6000m),
            ("PATHO-011", "Biopsie buccale", "خزعة فموية", ActCategory.OralSurgery, 5000m),
            ("PRO-001", "Couronne céramo-métallique", "تاج خزفي معدني", ActCategory.Prosthodontics, 12000m),
            ("PRO-002", "Couronne tout céramique (zircone)", "تاج زيركون", ActCategory.Prosthodontics, 20000m),
            ("PRO-003", "Couronne coulée métallique", "تاج معدني مصبوب", ActCategory.Prosthodontics, 8000m),
            ("PRO-004", "Inlay-core", "وتد معدني مصبوب", ActCategory.Prosthodontics, 6000m),
            ("PRO-005", "Bridge 3 éléments céramo-métallique", "جسر ثلاثي خزفي معدني", ActCategory.Prosthodontics, 36000m),
            ("PRO-006", "Facette céramique", "قشرة خزفية", ActCategory.Prosthodontics, 18000m),
            ("PRO-007", "Prothèse totale (par arcade)", "طقم كامل لفك واحد", ActCategory.Prosthodontics, 40000m),
            ("PRO-008", "Prothèse partielle résine (par arcade)", "طقم جزئي راتنجي", ActCategory.Prosthodontics, 25000m),
            ("PRO-009", "Prothèse squelettée (stellite)", "طقم هيكلي معدني", ActCategory.Prosthodontics, 45000m),
            ("PRO-010", "Réparation de prothèse", "إصلاح طقم", ActCategory.Prosthodontics, 3000m),
            ("PRO-011", "Rebasage de prothèse", "إعادة تبطين طقم", ActCategory.Prosthodontics, 5000m),
            ("PRO-012", "Couronne provisoire", "تاج مؤقت", ActCategory.Prosthodontics, 2000m),
            ("PRO-013", "Adjonction de dent sur prothèse", "إضافة سن إلى الطقم", ActCategory.Prosthodontics, 2500m),
            ("IMP-001", "Pose d'implant dentaire", "زرع سن", ActCategory.Implantology, 60000m),
            ("IMP-002", "Pilier implantaire", "دعامة زرعة", ActCategory.Implantology, 15000m),
            ("IMP-003", "Couronne sur implant", "تاج على زرعة", ActCategory.Implantology, 25000m),
            ("IMP-004", "Greffe osseuse pré-implantaire", "ترقيع عظمي", ActCategory.Implantology, 30000m),
            ("IMP-005", "Élévation de sinus (sinus lift)", "رفع الجيب الفكي", ActCategory.Implantology, 40000m),
            ("IMP-006", "Guide chirurgical implantaire", "دليل جراحي", ActCategory.Implantology, 10000m),
        ];

        // Built from constant arguments rather than from the clock, so re-running the seeder on
        // any other day gives the fiscal rows the same effective date.
        FiscalSeedStartDate = new DateOnly(2026, 1, 1);

        // Each row is a code, a decimal value and a TaxParameterUnit telling how to read that
        // value. Percent rows hold percentage points (9 means nine percent, 0.5 means half a
        // percent, not 0.09 or 0.005). Amount rows hold dinars, and the single Code row holds an
        // enumerated choice rather than a quantity. The three IFU_TRANCHE rows add up to 100 (50 +
        // 25 + 25). The code string is what identifies a parameter, so renaming one changes which
        // parameter a lookup finds.
        TaxParameterRows =
        [
            ("TVA_ACTES", 9m, TaxParameterUnit.Percent),
            ("TVA_STANDARD", 19m, TaxParameterUnit.Percent),
            ("TVA_ASSIETTE_MODE", 1m, TaxParameterUnit.Code),
            ("IFU_TAUX", 12m, TaxParameterUnit.Percent),
            ("IFU_MIN", 10000m, TaxParameterUnit.Amount),
            ("IFU_SEUIL", 8000000m, TaxParameterUnit.Amount),
            ("IFU_TRANCHE1", 50m, TaxParameterUnit.Percent),
            ("IFU_TRANCHE2", 25m, TaxParameterUnit.Percent),
            ("IFU_TRANCHE3", 25m, TaxParameterUnit.Percent),
            ("CNAS_PATRONAL", 25m, TaxParameterUnit.Percent),
            ("CNAS_OEUVRES", 0.5m, TaxParameterUnit.Percent),
            ("CNAS_SALARIAL", 9m, TaxParameterUnit.Percent),
            ("CASNOS_TAUX", 15m, TaxParameterUnit.Percent),
            ("CASNOS_ASSIETTE_MIN", 216000m, TaxParameterUnit.Amount),
            ("CASNOS_ASSIETTE_MAX", 4320000m, TaxParameterUnit.Amount),
            ("SNMG", 20000m, TaxParameterUnit.Amount),
            ("IMMO_SEUIL", 30000m, TaxParameterUnit.Amount),
            ("IRG_ABAT_TAUX", 40m, TaxParameterUnit.Percent),
            ("IRG_ABAT_MIN_MOIS", 1000m, TaxParameterUnit.Amount),
            ("IRG_ABAT_MAX_MOIS", 1500m, TaxParameterUnit.Amount),
            ("IRG_EXO_SEUIL_MOIS", 30000m, TaxParameterUnit.Amount),
        ];

        // Brackets are contiguous in whole dinars: each lower bound is the previous upper bound
        // plus one (240000, then 240001), and the last row's null upper bound leaves it
        // open-ended. An annual income of 500000 falls in the 480001 to 960000 row at 27 percent,
        // while 240000 itself is still in the 0 percent row. Rate is a double expressed as a
        // percentage, whereas the bounds are decimal dinars. Rows are listed in ascending order of
        // bounds.
        IrgBracketRows =
        [
            (0m, 240000m, 0d),
            (240001m, 480000m, 23d),
            (480001m, 960000m, 27d),
            (960001m, 1920000m, 30d),
            (1920001m, 3840000m, 33d),
            (3840001m, null, 35d),
        ];

        // Day and Month give the due date. The Monthly and Quarterly rows leave Month null and use
        // only Day (the 20th for G50_MONTHLY, the 30th for CNAS_QUARTER). Yearly rows set both,
        // for instance DAS on day 31 of month 1. Regime ties a template to TaxRegime.Real or
        // TaxRegime.Ifu, and rows with a null Regime name no regime. After the two recurring rows,
        // the yearly ones are listed by due month, from January to December.
        DeadlineRuleRows =
        [
            ("G50_MONTHLY", "Déclaration G50 mensuelle", "التصريح الشهري G50", DeadlinePeriodicity.Monthly, 20, null, TaxRegime.Real),
            ("CNAS_QUARTER", "Cotisations CNAS trimestrielles", "اشتراكات الصندوق الوطني للتأمينات الاجتماعية الثلاثية", DeadlinePeriodicity.Quarterly, 30, null, null),
            ("G12BIS", "Déclaration G12 bis", "التصريح G12 مكرر", DeadlinePeriodicity.Yearly, 20, 1, TaxRegime.Ifu),
            ("DAS", "Déclaration annuelle des salaires (DAS)", "التصريح السنوي بالأجور", DeadlinePeriodicity.Yearly, 31, 1, null),
            ("CASNOS_DECL", "Déclaration CASNOS", "تصريح صندوق غير الأجراء", DeadlinePeriodicity.Yearly, 31, 1, null),
            ("G13", "Déclaration G13", "التصريح G13", DeadlinePeriodicity.Yearly, 30, 4, TaxRegime.Real),
            ("G1", "Déclaration G1", "التصريح G1", DeadlinePeriodicity.Yearly, 30, 4, TaxRegime.Real),
            ("CASNOS_PAY", "Paiement cotisation CASNOS", "دفع اشتراك صندوق غير الأجراء", DeadlinePeriodicity.Yearly, 30, 6, null),
            ("G12", "Déclaration G12", "التصريح G12", DeadlinePeriodicity.Yearly, 30, 6, TaxRegime.Ifu),
            ("IFU_T2", "IFU — 2e versement", "الدفع الثاني للضريبة الجزافية الوحيدة", DeadlinePeriodicity.Yearly, 15, 9, TaxRegime.Ifu),
            ("IFU_T3", "IFU — 3e versement", "الدفع الثالث للضريبة الجزافية الوحيدة", DeadlinePeriodicity.Yearly, 15, 12, TaxRegime.Ifu),
        ];

        // Row order is the display order. ConsumablesCategoryLabel and LabCategoryLabel are shared
        // constants because other rows find categories by their French label. DemoExpenseRows and
        // DemoRecurringRows store a CategoryLabel string that must equal one LabelFr here exactly,
        // accents and ampersand included, as in "Énergie & télécom". Two categories,
        // "Amortissements" and "À reclasser", default to non-deductible and all the others to
        // deductible. An expense row still carries its own deductibility flag.
        ExpenseCategoryRows =
        [
            ("Loyer", "إيجار", true),
            (ConsumablesCategoryLabel, "مستهلكات ولوازم", true),
            (LabCategoryLabel, "مخبر (تركيبات)", true),
            ("Salaires", "أجور", true),
            ("CNAS/CASNOS", "الضمان الاجتماعي", true),
            ("Amortissements", "اهتلاكات", false),
            ("Énergie & télécom", "طاقة واتصالات", true),
            ("Entretien & équipement", "صيانة وتجهيزات", true),
            ("Impôts & taxes", "ضرائب ورسوم", true),
            ("À reclasser", "للتصنيف لاحقا", false),
            ("Autre", "أخرى", true),
        ];

        // Seven codes. WorkOrderSequenceCode comes from a shared constant, so this list and any
        // other use of that constant stay in step. The other six are literal strings, so a rename
        // here has to be repeated wherever the same code string appears.
        YearlySequenceCodes = ["FAC", "DEV", "ORD", WorkOrderSequenceCode, "TKP", "TKR", "CRT"];

        // Every value is stored as text whatever it means: day counts as digit strings ("7", "30",
        // "3"), a clock time as "18:00", "0" for Sms.AutoDebtReminder and "1" for both language
        // keys, so anything reading them has to parse. Stock.ExpiryLeadDays at 30 is the window
        // that the demo hypochlorite, expiring in 18 days, falls inside.
        SettingRows =
        [
            ("App.DefaultLanguage", "1"),
            ("Sms.DefaultLanguage", "1"),
            ("Laboratory.DefaultDelayDays", "7"),
            ("Stock.ExpiryLeadDays", "30"),
            ("Reminders.DefaultLeadDays", "7"),
            ("Backup.MaxDaysWithoutBackup", "3"),
            ("Backup.MaxDaysWithoutExternal", "7"),
            ("Sms.Provider", "GsmModem"),
            ("Sms.ApptReminderHour", "18:00"),
            ("Sms.AutoDebtReminder", "0"),
        ];

        // All keys share the "Cabinet." prefix, and the bilingual entries are split into separate
        // French and Arabic keys (NameFr and NameAr, PractitionerLineFr and PractitionerLineAr,
        // AddressFr and AddressAr). There are two phone keys, Phone and Phone2. The email uses the
        // reserved example domain.
        DemoCabinetRows =
        [
            ("Cabinet.NameFr", "Cabinet Dentaire Es-Salam"),
            ("Cabinet.NameAr", "عيادة أسنان السلام"),
            ("Cabinet.PractitionerLineFr", "Dr Amine Benali — Omnipratique"),
            ("Cabinet.PractitionerLineAr", "د. أمين بن علي — طب الأسنان العام"),
            ("Cabinet.AddressFr", "12 rue Didouche Mourad, Alger-Centre"),
            ("Cabinet.AddressAr", "12 شارع ديدوش مراد، الجزائر الوسطى"),
            ("Cabinet.Phone", "021 63 45 78"),
            ("Cabinet.Phone2", "0550 12 34 56"),
            ("Cabinet.Email", "contact@cabinet-dentaire.example"),
        ];

        // Takes the keys of DemoCabinetRows in order, so adding or removing a cabinet row changes
        // DemoSettingKeys with no second edit. It must stay below the DemoCabinetRows assignment;
        // above it, Select would receive null and throw during type initialisation.
        DemoSettingKeys = [.. DemoCabinetRows.Select(row => row.Key)];

        // The placeholders in braces are the same in the French and Arabic body of each template.
        // APPT_REMINDER uses {ClinicName}, {Date}, {Time} and {ClinicPhone}; DEBT_REMINDER uses
        // {ClinicName}, {Balance} and {ClinicPhone}; APPT_CONFIRM uses {ClinicName}, {Date} and
        // {Time]. None of them names the patient. Code is the stable key that
        // SupersededSmsTemplateRows and DemoSmsRows use to refer to a template.
        SmsTemplateRows =
        [
            ("APPT_REMINDER", "Rappel de rendez-vous (J-1)",
                "Rappel : votre RDV au cabinet {ClinicName} le {Date} à {Time}. Empêchement ? Appelez le {ClinicPhone}.",
                "تذكير: موعدكم بعيادة {ClinicName} يوم {Date} على الساعة {Time}. للاعتذار اتصلوا بالرقم {ClinicPhone}."),
            ("DEBT_REMINDER", "Relance de créance",
                "Cabinet {ClinicName} : votre solde restant dû est de {Balance}. Merci de régulariser votre situation. Tél : {ClinicPhone}.",
                "عيادة {ClinicName}: الرصيد المتبقي بذمتكم هو {Balance}. يرجى تسوية وضعيتكم. الهاتف: {ClinicPhone}."),
            ("APPT_CONFIRM", "Confirmation de rendez-vous",
                "Cabinet {ClinicName} : votre RDV est confirmé pour le {Date} à {Time}.",
                "عيادة {ClinicName}: تم تأكيد موعدكم يوم {Date} على الساعة {Time}."),
        ];

        // Each of the three codes matches a row in SmsTemplateRows. These older bodies greet the
        // patient with {PatientName} and have no {ClinicName}, {Time} or {ClinicPhone}. The old
        // DEBT_REMINDER writes "DA" after {Balance}, which the current body drops; the demo debt
        // message shows the amount already carrying the currency, as in 18 000,00 DA. The strings
        // are kept verbatim, French and Arabic alike.
        SupersededSmsTemplateRows =
        [
            ("APPT_REMINDER",
                "Bonjour {PatientName}, rappel de votre rendez-vous du {Date} au cabinet dentaire.",
                "مرحبا {PatientName}، نذكركم بموعدكم يوم {Date} في عيادة طب الأسنان."),
            ("DEBT_REMINDER",
                "Bonjour {PatientName}, votre solde restant au cabinet est de {Balance} DA. Merci de le régulariser.",
                "مرحبا {PatientName}، المبلغ المتبقي بذمتكم لدى العيادة هو {Balance} دج. شكرا لتسويته."),
            ("APPT_CONFIRM",
                "Bonjour {PatientName}, votre rendez-vous du {Date} est confirmé. À bientôt.",
                "مرحبا {PatientName}، تم تأكيد موعدكم يوم {Date}. إلى اللقاء."),
        ];

        // One entry per module, index 0 for M01 through index 17 for M18, so the array must keep
        // exactly 18 items in module order; an insertion would shift every later module's access.
        // For example, index 6 is M07, ReadOnly for the doctor. In total the doctor has ReadWrite
        // on M01 to M06, M09, M11 and M12, ReadOnly on M07, M08, M10, M13, M14, M17 and M18, and
        // None on M15 and M16.
        DoctorAccessByModule =
        [
            AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadWrite,
            AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadOnly, AccessLevel.ReadOnly,
            AccessLevel.ReadWrite, AccessLevel.ReadOnly, AccessLevel.ReadWrite, AccessLevel.ReadWrite,
            AccessLevel.ReadOnly, AccessLevel.ReadOnly, AccessLevel.None, AccessLevel.None,
            AccessLevel.ReadOnly, AccessLevel.ReadOnly,
        ];

        // Same 18-slot layout as DoctorAccessByModule. Compared with the doctor, the secretary has
        // ReadWrite on M07, M08, M10, M13 and M17 but only ReadOnly on M04. Both roles share None
        // on M15 and M16 and ReadOnly on M14 and M18.
        SecretaryAccessByModule =
        [
            AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadOnly,
            AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadWrite,
            AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadWrite, AccessLevel.ReadWrite,
            AccessLevel.ReadWrite, AccessLevel.ReadOnly, AccessLevel.None, AccessLevel.None,
            AccessLevel.ReadWrite, AccessLevel.ReadOnly,
        ];

        // Two demo logins, both prefixed "demo.": one with UserRole.Secretary and one with
        // UserRole.Doctor. The trailing boolean is true only on the doctor row.
        DemoAccountRows =
        [
            ("demo.secretaire", "S. Meriem", UserRole.Secretary, false),
            ("demo.benali", "K. Benali", UserRole.Doctor, true),
        ];

        // Each row names a prescribed INN and exactly one target: either TargetInn for a
        // drug-to-drug interaction, or TargetHistoryType for a patient history entry. Every row
        // fills one and leaves the other null. Severity is Critical or Warning. Several rows share
        // an Inn; ibuprofène alone has seven rules, four on history types and three on drugs. INNs
        // are written lowercase with French accents, like the DoseCalculatorRuleRows and
        // AllergyFamilyRows keys. In the demo set, patient 2's Anticoagulant entry, patient 3's
        // Pregnancy entry and patient 8's RenalInsufficiency entry are history types these rules
        // target.
        MedicationAlertRuleRows =
        [
            ("ibuprofène", null, MedicalHistoryType.Anticoagulant, AlertSeverity.Critical,
                "AINS chez un patient sous anticoagulant : risque hémorragique majoré.",
                "مضاد التهاب غير ستيرويدي مع مضاد تخثر: خطر نزفي مرتفع."),
            ("ibuprofène", null, MedicalHistoryType.Pregnancy, AlertSeverity.Critical,
                "AINS contre-indiqué pendant la grossesse, surtout à partir du 6e mois.",
                "مضاد الالتهاب ممنوع أثناء الحمل خاصة بعد الشهر السادس."),
            ("ibuprofène", null, MedicalHistoryType.RenalInsufficiency, AlertSeverity.Critical,
                "AINS et insuffisance rénale : risque d'aggravation de la fonction rénale.",
                "مضاد الالتهاب مع قصور كلوي: خطر تدهور وظيفة الكلى."),
            ("ibuprofène", null, MedicalHistoryType.Asthma, AlertSeverity.Warning,
                "AINS et asthme : risque de bronchospasme chez certains patients.",
                "مضاد الالتهاب مع الربو: خطر تشنج قصبي لدى بعض المرضى."),
            ("ibuprofène", "prednisolone", null, AlertSeverity.Warning,
                "Association AINS + corticoïde : risque digestif accru.",
                "الجمع بين مضاد الالتهاب والكورتيكويد: خطر هضمي متزايد."),
            ("ibuprofène", "méthotrexate", null, AlertSeverity.Critical,
                "AINS + méthotrexate : toxicité hématologique du méthotrexate majorée.",
                "مضاد الالتهاب مع الميثوتريكسات: سمية دموية متزايدة."),
            ("ibuprofène", "acénocoumarol", null, AlertSeverity.Critical,
                "AINS + AVK : risque hémorragique majeur.",
                "مضاد الالتهاب مع مضادات فيتامين ك: خطر نزفي كبير."),
            ("diclofénac", null, MedicalHistoryType.Anticoagulant, AlertSeverity.Critical,
                "AINS chez un patient sous anticoagulant : risque hémorragique majoré.",
                "مضاد التهاب غير ستيرويدي مع مضاد تخثر: خطر نزفي مرتفع."),
            ("diclofénac", null, MedicalHistoryType.Pregnancy, AlertSeverity.Critical,
                "AINS contre-indiqué pendant la grossesse, surtout à partir du 6e mois.",
                "مضاد الالتهاب ممنوع أثناء الحمل خاصة بعد الشهر السادس."),
            ("acide acétylsalicylique", null, MedicalHistoryType.Anticoagulant, AlertSeverity.Critical,
                "Aspirine chez un patient sous anticoagulant : risque hémorragique.",
                "الأسبرين مع مضاد التخثر: خطر نزفي."),
            ("métronidazole", null, MedicalHistoryType.Anticoagulant, AlertSeverity.Critical,
                "Métronidazole chez un patient sous anticoagulant : potentialisation de l'effet anticoagulant, surveiller l'INR.",
                "ميترونيدازول مع مضاد التخثر: تعزيز مفعول مضاد التخثر، يجب مراقبة INR."),
            ("métronidazole", "acénocoumarol", null, AlertSeverity.Critical,
                "Métronidazole + AVK : potentialisation de l'effet anticoagulant, surveiller l'INR.",
                "ميترونيدازول مع مضادات فيتامين ك: تعزيز مفعول مضاد التخثر، يجب مراقبة INR."),
            ("métronidazole", "warfarine", null, AlertSeverity.Critical,
                "Métronidazole + warfarine : potentialisation de l'effet anticoagulant, surveiller l'INR.",
                "ميترونيدازول مع الوارفارين: تعزيز مفعول مضاد التخثر، يجب مراقبة INR."),
            ("amoxicilline", "méthotrexate", null, AlertSeverity.Critical,
                "Amoxicilline + méthotrexate : diminution de l'excrétion rénale du méthotrexate.",
                "أموكسيسيلين مع الميثوتريكسات: انخفاض الإطراح الكلوي للميثوتريكسات."),
            ("clarithromycine", null, MedicalHistoryType.Anticoagulant, AlertSeverity.Warning,
                "Macrolide chez un patient sous anticoagulant : surveiller l'INR.",
                "ماكروليد مع مضاد التخثر: يجب مراقبة INR."),
            ("paracétamol", null, MedicalHistoryType.Anticoagulant, AlertSeverity.Warning,
                "Paracétamol à forte dose prolongée : potentialisation possible des AVK, surveiller l'INR.",
                "الباراسيتامول بجرعات عالية ولمدة طويلة: احتمال تعزيز مضادات فيتامين ك، يجب مراقبة INR."),
        ];

        // ConcentrationMgPerMl is the label brought down to one millilitre: "125 mg/5 ml" gives
        // 125 / 5 = 25, "250 mg/5 ml" gives 50, and "120 mg/5 ml" gives 24. The amoxicilline/acide
        // clavulanique row is already per ml and keeps its first component, 100. Each rule covers
        // MinWeightKg to MaxWeightKg (3 to 40 kg for amoxicilline) and a mg/kg/day range. For a 20
        // kg child, amoxicilline at 40 to 90 mg/kg/day spans 800 to 1800 mg a day, about 267 to
        // 600 mg over DosesPerDay 3. The three amoxicilline rows differ only in concentration.
        DoseCalculatorRuleRows =
        [
            ("amoxicilline", AdministrationRoute.Oral, "125 mg/5 ml", 25d, 3d, 40d, 40d, 90d, 3, 3000d),
            ("amoxicilline", AdministrationRoute.Oral, "250 mg/5 ml", 50d, 3d, 40d, 40d, 90d, 3, 3000d),
            ("amoxicilline", AdministrationRoute.Oral, "500 mg/5 ml", 100d, 3d, 40d, 40d, 90d, 3, 3000d),
            ("amoxicilline/acide clavulanique", AdministrationRoute.Oral, "100 mg/12,5 mg par ml", 100d, 5d, 40d, 40d, 80d, 3, 3000d),
            ("paracétamol", AdministrationRoute.Oral, "120 mg/5 ml", 24d, 4d, 40d, 50d, 60d, 4, 4000d),
            ("ibuprofène", AdministrationRoute.Oral, "100 mg/5 ml", 20d, 6d, 40d, 20d, 30d, 3, 1200d),
            ("métronidazole", AdministrationRoute.Oral, "125 mg/5 ml", 25d, 5d, 40d, 20d, 30d, 3, 1500d),
        ];

        // Each keyword maps to one family name; many keywords share a family (six macrolides, for
        // example), and no keyword appears twice. Keywords are stored as written, accents
        // included, while matching uses NormalizedAllergyFamilyRows, which is built from this
        // array. Multi-word substances such as "acide méfénamique" or "povidone iodée" are single
        // entries, and "pénicilline" sits alongside the individual penicillins under the same
        // family.
        AllergyFamilyRows =
        [
            ("amoxicilline", "pénicillines"),
            ("ampicilline", "pénicillines"),
            ("oxacilline", "pénicillines"),
            ("cloxacilline", "pénicillines"),
            ("pipéracilline", "pénicillines"),
            ("pénicilline", "pénicillines"),
            ("céfalexine", "céphalosporines"),
            ("céfadroxil", "céphalosporines"),
            ("céfazoline", "céphalosporines"),
            ("céfixime", "céphalosporines"),
            ("cefpodoxime", "céphalosporines"),
            ("céfuroxime", "céphalosporines"),
            ("cefaclor", "céphalosporines"),
            ("ceftriaxone", "céphalosporines"),
            ("azithromycine", "macrolides"),
            ("clarithromycine", "macrolides"),
            ("érythromycine", "macrolides"),
            ("roxithromycine", "macrolides"),
            ("josamycine", "macrolides"),
            ("spiramycine", "macrolides"),
            ("clindamycine", "lincosamides"),
            ("lincomycine", "lincosamides"),
            ("pristinamycine", "synergistines"),
            ("doxycycline", "cyclines"),
            ("tétracycline", "cyclines"),
            ("minocycline", "cyclines"),
            ("ciprofloxacine", "quinolones"),
            ("ofloxacine", "quinolones"),
            ("lévofloxacine", "quinolones"),
            ("moxifloxacine", "quinolones"),
            ("gentamicine", "aminosides"),
            ("amikacine", "aminosides"),
            ("tobramycine", "aminosides"),
            ("sulfaméthoxazole", "sulfamides"),
            ("sulfadiazine", "sulfamides"),
            ("métronidazole", "imidazolés"),
            ("tinidazole", "imidazolés"),
            ("ornidazole", "imidazolés"),
            ("secnidazole", "imidazolés"),
            ("miconazole", "azolés"),
            ("fluconazole", "azolés"),
            ("kétoconazole", "azolés"),
            ("itraconazole", "azolés"),
            ("éconazole", "azolés"),
            ("ibuprofène", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("diclofénac", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("kétoprofène", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("naproxène", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("piroxicam", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("célécoxib", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("méloxicam", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("indométacine", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("nimésulide", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("acide méfénamique", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("acide niflumique", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("acide tiaprofénique", "anti-inflammatoires non stéroïdiens (AINS)"),
            ("acide acétylsalicylique", "salicylés (aspirine)"),
            ("salicylate", "salicylés (aspirine)"),
            ("codéine", "opiacés et opioïdes"),
            ("tramadol", "opiacés et opioïdes"),
            ("morphine", "opiacés et opioïdes"),
            ("opium", "opiacés et opioïdes"),
            ("lidocaïne", "anesthésiques locaux à liaison amide"),
            ("articaïne", "anesthésiques locaux à liaison amide"),
            ("mépivacaïne", "anesthésiques locaux à liaison amide"),
            ("prilocaïne", "anesthésiques locaux à liaison amide"),
            ("bupivacaïne", "anesthésiques locaux à liaison amide"),
            ("ropivacaïne", "anesthésiques locaux à liaison amide"),
            ("prednisolone", "corticoïdes"),
            ("prednisone", "corticoïdes"),
            ("méthylprednisolone", "corticoïdes"),
            ("bétaméthasone", "corticoïdes"),
            ("dexaméthasone", "corticoïdes"),
            ("hydrocortisone", "corticoïdes"),
            ("triamcinolone", "corticoïdes"),
            ("tixocortol", "corticoïdes"),
            ("povidone iodée", "iode (produits iodés)"),
        ];

        // Array.ConvertAll keeps length and order, so position i here is the normalized form of
        // position i in AllergyFamilyRows, with the family text copied unchanged. Normalization
        // runs once, during type initialisation, instead of on each lookup. This line must stay
        // after the AllergyFamilyRows assignment; above it, ConvertAll would receive null and
        // throw.
        NormalizedAllergyFamilyRows = Array.ConvertAll(AllergyFamilyRows, row => (NormalizeSubstance(row.Keyword), row.Family));

        // Position in this array is the patient index used by every other demo table and by
        // DemoBilledPatientIndexes, so new patients belong at the end. Birth month and day are
        // given separately from AgeYears, with no year. WilayaId is a WilayaRows code. The notes
        // line up with DemoMedicalHistoryRows: patient 2's note about bleeding goes with the
        // anticoagulant entry, and patient 8's note with the valve entry. Patients 4, 9 and 14 are
        // minors, aged 8, 12 and 16.
        DemoPatientRows =
        [
            ("Benali", "Karim", Gender.Male, 42, 4, 12, "0550142378", 16, "O+", "Patient régulier — contrôle annuel."),
            ("Hamidi", "Yasmine", Gender.Female, 29, 9, 3, "0661283945", 31, "A+", null),
            ("Cherif", "Mohamed", Gender.Male, 67, 2, 21, "0770315624", 25, "B+", "Prévenir le praticien avant tout geste sanglant."),
            ("Boumediene", "Amina", Gender.Female, 34, 11, 8, "0551467820", 9, null, null),
            ("Zeroual", "Sofiane", Gender.Male, 8, 6, 17, "0662539147", 15, null, "Accompagné par sa mère."),
            ("Meziane", "Nadia", Gender.Female, 52, 1, 30, "0771604832", 19, "AB+", null),
            ("Belkacem", "Rachid", Gender.Male, 45, 7, 5, "0553728196", 16, null, null),
            ("Haddad", "Leila", Gender.Female, 23, 3, 26, "0664815273", 23, "O-", null),
            ("Bouzid", "Ahmed", Gender.Male, 71, 5, 14, "0775092648", 13, "A+", "Porteur d'une prothèse valvulaire."),
            ("Saadi", "Imane", Gender.Female, 12, 10, 2, "0556230917", 6, null, null),
            ("Larbi", "Youcef", Gender.Male, 38, 8, 19, "0667341508", 5, "B+", null),
            ("Khelifa", "Samira", Gender.Female, 61, 12, 7, "0778452063", 27, "A-", null),
            ("Ould Ali", "Mehdi", Gender.Male, 26, 4, 23, "0559563471", 16, null, null),
            ("Brahimi", "Fatima", Gender.Female, 47, 2, 11, "0660674925", 17, "B-", "Souhaite être rappelée l'après-midi."),
            ("Tounsi", "Bilal", Gender.Male, 16, 9, 28, "0771785036", 31, "O+", null),
        ];

        // PatientIndex points into DemoPatientRows, and a patient may have several rows: patient 2
        // has three, and patients 5 and 8 have two each. IsCritical is true on the allergy,
        // anticoagulant, heart disease, pregnancy, diabetes and renal entries and false on both
        // hypertension rows. Patient 0's penicillin allergy connects with AllergyFamilyRows, where
        // amoxicilline belongs to the pénicillines family.
        DemoMedicalHistoryRows =
        [
            (0, MedicalHistoryType.Allergy, "Allergie à la pénicilline", true, "Éruption cutanée signalée — amoxicilline proscrite."),
            (2, MedicalHistoryType.Anticoagulant, "Sintrom (acénocoumarol)", true, "Contrôler l'INR avant toute extraction."),
            (2, MedicalHistoryType.HeartDisease, "Fibrillation auriculaire", true, null),
            (2, MedicalHistoryType.Hypertension, "HTA traitée", false, null),
            (3, MedicalHistoryType.Pregnancy, "Grossesse — 2e trimestre", true, "Radiographies à éviter."),
            (5, MedicalHistoryType.Diabetes, "Diabète de type 2", true, "Traitement par metformine."),
            (5, MedicalHistoryType.Hypertension, "HTA sous traitement", false, null),
            (8, MedicalHistoryType.HeartDisease, "Prothèse valvulaire — antibioprophylaxie obligatoire", true, "Amoxicilline 2 g une heure avant le geste."),
            (8, MedicalHistoryType.RenalInsufficiency, "Insuffisance rénale modérée", true, "Adapter la posologie des antibiotiques."),
        ];

        // Row position is the consultation index used by DemoPerformedActRows and
        // DemoToothRecordRows and, through them, by DemoBilledPatientIndexes, so inserting a row
        // shifts every later reference. Rows are grouped by patient. Within a patient, DaysAgo
        // falls from oldest to newest; the first row takes its value from
        // InProgressPlanConsentDaysAgo instead of a literal. CausalToothNumber is set on the four
        // rows whose reason concerns a single tooth (26 twice, 47 and 36).
        DemoConsultationRows =
        [
            (0, InProgressPlanConsentDaysAgo, "Douleur spontanée sur la 26", 26, "Pulpite irréversible — traitement endodontique engagé."),
            (0, 118, "Suite de traitement — reconstitution de la 26", 26, "Empreinte prise, couronne céramo-métallique commandée au laboratoire."),
            (0, 26, "Contrôle post-prothétique", null, "Couronne en place, occlusion satisfaisante."),
            (2, 96, "Saignements gingivaux et mobilité dentaire", null, "Parodontite chronique modérée — détartrage complet réalisé."),
            (2, 41, "Extraction de la 47", 47, "Extraction sans complication, consignes post-opératoires remises."),
            (3, 63, "Gingivite gravidique", null, "Hygiène renforcée, curetage doux — aucune radiographie."),
            (5, 133, "Édentement partiel maxillaire", null, "Empreintes réalisées, prothèse partielle résine."),
            (5, 19, "Réglage de prothèse", null, "Retouche des crochets, doléances levées."),
            (7, 77, "Carie occlusale sur la 36", 36, "Obturation composite deux faces."),
            (7, 11, "Demande esthétique", null, "Blanchiment des deux arcades réalisé au fauteuil."),
            (9, 47, "Bilan bucco-dentaire de l'enfant", null, "Denture saine — scellements de sillons posés sur les premières molaires."),
        ];

        // ConsultationIndex points into DemoConsultationRows, and each of its 11 consultations has
        // at least one act. Where Discount is 0, Fee equals the DentalActRows price. In the two
        // discounted rows, fee plus discount gives the catalogue price: PRO-001 is 10000 + 2000 =
        // 12000, and PRO-008 is 22000 + 3000 = 25000. Positions 1 and 2 are linked from
        // DemoInProgressPlanItemRows. Fee totals per patient are 18000 for patient 0, 5000 for
        // patient 2, 3500 for patient 3, 25500 for patient 5, 17500 for patient 7 and 2500 for
        // patient 9.
        DemoPerformedActRows =
        [
            (0, "DC-001", null, 500m, 0m),
            (0, "DC-011", 26, 7000m, 0m),
            (1, "PRO-001", 26, 10000m, 2000m),
            (2, "DC-001", null, 500m, 0m),
            (3, "DC-001", null, 500m, 0m),
            (3, "PARO-001", null, 3000m, 0m),
            (4, "PATHO-001", 47, 1500m, 0m),
            (5, "DC-001", null, 500m, 0m),
            (5, "PARO-008", null, 3000m, 0m),
            (6, "DC-001", null, 500m, 0m),
            (6, "PRO-008", null, 22000m, 3000m),
            (7, "PRO-010", null, 3000m, 0m),
            (8, "DC-003", 36, 2500m, 0m),
            (9, "DC-016", null, 15000m, 0m),
            (10, "DC-001", null, 500m, 0m),
            (10, "DC-014", 36, 1000m, 0m),
            (10, "DC-014", 46, 1000m, 0m),
        ];

        // Tooth numbers use the two-digit FDI scheme, with the quadrant first and the position
        // second. When one consultation records a tooth twice, the later At carries the later
        // state. In consultation 0, tooth 26 goes Decayed at 9:00, then RootCanalTreated at 10:30.
        // In consultation 3, tooth 47 goes Mobile at 9:20, then ToExtract at 9:40, and
        // consultation 4 then records 47 as Extracted, in line with its PATHO-001 act on that
        // tooth.
        DemoToothRecordRows =
        [
            (0, 26, ToothState.Decayed, new TimeOnly(9, 0)),
            (0, 26, ToothState.RootCanalTreated, new TimeOnly(10, 30)),
            (0, 36, ToothState.Filled, new TimeOnly(9, 15)),
            (1, 26, ToothState.Crowned, new TimeOnly(9, 0)),
            (2, 46, ToothState.Decayed, new TimeOnly(9, 0)),
            (3, 16, ToothState.Missing, new TimeOnly(9, 5)),
            (3, 27, ToothState.Filled, new TimeOnly(9, 10)),
            (3, 37, ToothState.Mobile, new TimeOnly(9, 15)),
            (3, 47, ToothState.Mobile, new TimeOnly(9, 20)),
            (3, 47, ToothState.ToExtract, new TimeOnly(9, 40)),
            (4, 47, ToothState.Extracted, new TimeOnly(9, 0)),
            (5, 24, ToothState.Decayed, new TimeOnly(9, 10)),
            (5, 38, ToothState.Decayed, new TimeOnly(9, 0)),
            (5, 38, ToothState.ToExtract, new TimeOnly(9, 20)),
            (6, 14, ToothState.Missing, new TimeOnly(9, 5)),
            (6, 15, ToothState.Missing, new TimeOnly(9, 0)),
            (6, 24, ToothState.Missing, new TimeOnly(9, 10)),
            (7, 14, ToothState.RemovableProsthesis, new TimeOnly(9, 5)),
            (7, 15, ToothState.RemovableProsthesis, new TimeOnly(9, 0)),
            (7, 24, ToothState.RemovableProsthesis, new TimeOnly(9, 10)),
            (8, 36, ToothState.Decayed, new TimeOnly(9, 0)),
            (8, 36, ToothState.Filled, new TimeOnly(10, 0)),
            (9, 37, ToothState.Decayed, new TimeOnly(9, 0)),
            (10, 36, ToothState.Sealed, new TimeOnly(9, 0)),
            (10, 46, ToothState.Sealed, new TimeOnly(9, 5)),
        ];

        // All four rows belong to patient 8 and are dated 88 days ago at five-minute steps from
        // 11:00. They are tied to no consultation, and patient 8 has no row in
        // DemoConsultationRows.
        DemoStandaloneToothRecordRows =
        [
            (8, 17, ToothState.Missing, 88, new TimeOnly(11, 0)),
            (8, 27, ToothState.Missing, 88, new TimeOnly(11, 5)),
            (8, 36, ToothState.Implant, 88, new TimeOnly(11, 10)),
            (8, 46, ToothState.Filled, 88, new TimeOnly(11, 15)),
        ];

        // Three draft lines, each an act code from DentalActRows with an optional tooth. PARO-002
        // and PARO-005 apply to no single tooth, while PRO-005 is placed on tooth 47.
        DemoDraftPlanItemRows =
        [
            ("PARO-002", null),
            ("PARO-005", null),
            ("PRO-005", 47),
        ];

        // SequenceNumber starts at 1 and is what DemoInProgressPlanItemRows.SessionSequenceNumber
        // refers to, not the array position. Sessions 1 and 2 are done and session 3 is not, which
        // matches the plan lines that have a performed act.
        DemoInProgressSessionRows =
        [
            (1, "Traitement endodontique de la 26", true),
            (2, "Empreinte et pose de la couronne", true),
            (3, "Soins conservateurs restants", false),
        ];

        // PerformedActRow is a position in DemoPerformedActRows, not a consultation index. Value 1
        // is the DC-011 on tooth 26 and value 2 the PRO-001 on tooth 26, both from patient 0's
        // consultations, and each linked line repeats the act code and tooth of the act it points
        // at. The two session 3 lines have no performed act, matching that session's IsDone false.
        // Reordering DemoPerformedActRows would change these links.
        DemoInProgressPlanItemRows =
        [
            ("DC-011", 26, 1, 1),
            ("PRO-001", 26, 2, 2),
            ("DC-003", 46, 3, null),
            ("PARO-001", null, 3, null),
        ];

        // Sunday to Thursday are the days on which the DemoAppointmentRows offsets are counted;
        // Friday and Saturday do not appear.
        DemoWorkingDays = [DayOfWeek.Sunday, DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday];

        // Negative DaysOffset values lie in the past, 0 is the current day and positive values lie
        // ahead. Statuses follow the offset: every past row is Completed or NoShow, and Scheduled,
        // Confirmed and Cancelled appear only from offset 0 onward. Minutes is the slot length,
        // and slots on the same day do not overlap; offset 0 runs 8:30–9:00, 9:30–10:00,
        // 11:00–11:30, 14:30–15:30 and 16:00–16:30. Some patients return, such as patient 2 at
        // offsets -3 and 3 and patient 7 at -4 and 6.
        DemoAppointmentRows =
        [
            (-4, new TimeOnly(9, 0), 30, 7, AppointmentStatus.Completed, "Détartrage", true),
            (-3, new TimeOnly(10, 0), 30, 2, AppointmentStatus.Completed, "Suite de traitement", false),
            (-2, new TimeOnly(11, 0), 30, 9, AppointmentStatus.Completed, "Contrôle", true),
            (-2, new TimeOnly(14, 0), 60, 8, AppointmentStatus.Completed, "Suite de traitement", false),
            (-1, new TimeOnly(8, 30), 30, 13, AppointmentStatus.Completed, "Détartrage", false),
            (-1, new TimeOnly(9, 30), 30, 12, AppointmentStatus.NoShow, "Contrôle", true),
            (0, new TimeOnly(8, 30), 30, 3, AppointmentStatus.Completed, "Contrôle", false),
            (0, new TimeOnly(9, 30), 30, 1, AppointmentStatus.Confirmed, "Détartrage", true),
            (0, new TimeOnly(11, 0), 30, 10, AppointmentStatus.Scheduled, "Urgence — douleur", false),
            (0, new TimeOnly(14, 30), 60, 6, AppointmentStatus.Confirmed, "Suite de traitement", true),
            (0, new TimeOnly(16, 0), 30, 14, AppointmentStatus.Scheduled, "Contrôle", false),
            (1, new TimeOnly(9, 0), 60, 0, AppointmentStatus.Confirmed, "Suite de traitement", true),
            (1, new TimeOnly(15, 0), 30, 4, AppointmentStatus.Scheduled, "Contrôle", false),
            (2, new TimeOnly(10, 0), 30, 11, AppointmentStatus.Scheduled, "Détartrage", true),
            (3, new TimeOnly(8, 30), 30, 2, AppointmentStatus.Scheduled, "Suite de traitement", false),
            (3, new TimeOnly(13, 30), 30, 13, AppointmentStatus.Cancelled, "Contrôle", false),
            (6, new TimeOnly(9, 30), 30, 7, AppointmentStatus.Scheduled, "Contrôle", true),
        ];

        // Within a row, the non-null offsets shrink from arrival to called, started and done (95,
        // 88, 85, 60 in the first row), so a larger number is an earlier moment. Which offsets are
        // set follows Status: Done has all four, Left has arrival and done, InTreatment stops at
        // started, Called at called and Waiting at arrival. Rows run from the earliest arrival to
        // the latest. IsEmergency is set only on patient 2's row. LinkedToToday is set only on
        // patient 3's row, and patient 3 has an appointment at offset 0.
        DemoWaitingQueueRows =
        [
            (7, 95, 88, 85, 60, WaitingStatus.Done, false, false),
            (9, 80, null, null, 55, WaitingStatus.Left, false, false),
            (3, 65, 40, 35, null, WaitingStatus.InTreatment, false, true),
            (0, 45, 8, null, null, WaitingStatus.Called, false, false),
            (8, 25, null, null, null, WaitingStatus.Waiting, false, false),
            (2, 6, null, null, null, WaitingStatus.Waiting, true, false),
        ];

        // Maps every performed act to its consultation's patient, then keeps each patient once, in
        // ascending order. With the current rows, consultations 0–2 give patient 0, 3–4 give
        // patient 2, 5 gives patient 3, 6–7 give patient 5, 8–9 give patient 7 and 10 gives
        // patient 9, so the result is [0, 2, 3, 5, 7, 9]. This must stay below both source arrays,
        // and a ConsultationIndex outside DemoConsultationRows would throw here during type
        // initialisation. ToArray runs the query once, so later reads reuse the stored result.
        DemoBilledPatientIndexes = DemoPerformedActRows
            .Select(row => DemoConsultationRows[row.ConsultationIndex].PatientIndex)
            .Distinct()
            .Order()
            .ToArray();

        // The three amounts add up to 1500 + 1000 + 1000 = 3500, the total of patient 3's acts
        // (DC-001 at 500 plus PARO-008 at 3000). DayOffset is in days: the first installment falls
        // 30 days back, where DemoPaymentRows pays it (InstallmentIndex 0, 30 days ago, 1500). The
        // second, 2 days back, has no payment, and the third lies 28 days ahead.
        DemoInstallmentRows =
        [
            (-30, 1500m),
            (-2, 1000m),
            (28, 1000m),
        ];

        // One time of day shared by every payment row, since the rows carry only a day count.
        DemoPaymentTime = new TimeOnly(11, 30);

        // InstallmentIndex, when set, is a position in DemoInstallmentRows. Against the act
        // totals, patient 5 pays 10000 + 12500 + 3000 = 25500, exactly the value of their acts.
        // Patient 3 pays 1500 of 3500, patient 7 pays 2500 of 17500 and patient 9 pays 1000 of
        // 2500. Patients 0 and 2 pay nothing, leaving 18000 and 5000 unpaid. Patient 0's 18000 is
        // the balance quoted by the DEBT_REMINDER row in DemoSmsRows.
        DemoPaymentRows =
        [
            (5, 133, 10000m, PaymentMethod.Cash, null),
            (5, 90, 12500m, PaymentMethod.Cheque, null),
            (5, 19, 3000m, PaymentMethod.Card, null),
            (3, 30, 1500m, PaymentMethod.Cash, 0),
            (7, 9, 2500m, PaymentMethod.Card, null),
            (9, 47, 1000m, PaymentMethod.Cash, null),
        ];

        // One time of day shared by the initial stock movements; the stock rows carry only expiry
        // offsets.
        DemoStockTime = new TimeOnly(9, 30);

        // Quantity and AlertThreshold are doubles in the row's own Unit. The rows cover distinct
        // situations: the composite is below its threshold (3 against 5), and the articaïne is at
        // 0. The eugénol paste has ExpiryDaysFromToday of −30, so it is already past expiry. The
        // hypochlorite expires in 18 days, inside the 30 days of Stock.ExpiryLeadDays. The diamond
        // burs have neither expiry nor unit cost. The amalgam row is inactive, with a threshold of
        // 0. The other active items sit above threshold, with expiries 300 days or more away.
        DemoStockRows =
        [
            ("Gants nitrile taille M", StockItemCategory.Consumable, "boîte", 18d, 5d, 540, 950m, true),
            ("Digue en caoutchouc", StockItemCategory.Consumable, "boîte", 6d, 2d, 400, 1800m, true),
            ("Aiguilles 30G courtes", StockItemCategory.Consumable, "boîte", 12d, 4d, 700, 1200m, true),
            ("Ciment de scellement verre ionomère", StockItemCategory.DentalMaterial, "pièce", 9d, 3d, 620, 2400m, true),
            ("Composite photopolymérisable A2", StockItemCategory.DentalMaterial, "seringue", 3d, 5d, 480, 3200m, true),
            ("Anesthésique articaïne 4 %", StockItemCategory.Consumable, "boîte", 0d, 3d, 300, 4500m, true),
            ("Eugénol pâte à pansement", StockItemCategory.DentalMaterial, "flacon", 4d, 1d, -30, 1500m, true),
            ("Hypochlorite de sodium 2,5 %", StockItemCategory.Consumable, "flacon", 7d, 2d, 18, 800m, true),
            ("Fraises diamantées assorties", StockItemCategory.DentalMaterial, "sachet", 15d, 5d, null, null, true),
            ("Amalgame capsules (retiré)", StockItemCategory.DentalMaterial, "boîte", 2d, 0d, null, 2100m, false),
        ];

        // DueDateOffset is in days from the current day, and LeadDays counts days before the due
        // date. The G50 row is due in 4 days with 7 lead days, so its lead period began 3 days
        // ago. The compressor row, due in 21 days with 7 lead days, has 14 days before its lead
        // period starts. The first row is 6 days past due with no lead, and the last row is
        // already done. Most rows use 7 lead days, the same figure as Reminders.DefaultLeadDays.
        DemoReminderRows =
        [
            (-6, 0, ReminderCategory.Other, "Relancer le fournisseur de composite", false),
            (0, 7, ReminderCategory.Administrative, "Renouveler l'assurance responsabilité civile", false),
            (4, 7, ReminderCategory.Fiscal, "Déclaration G50 du mois", false),
            (21, 7, ReminderCategory.Other, "Maintenance annuelle du compresseur", false),
            (-2, 3, ReminderCategory.Other, "Commander des gants taille M", true),
        ];

        // These names are the keys that DemoExpenseRows.SupplierName refers to, so the two must
        // match exactly. The inactive supplier takes its name from InactiveSupplierName, and no
        // expense row cites it.
        DemoSupplierRows =
        [
            ("Dépôt Dentaire El Nasr", "021456789", true),
            ("Technic Dentaire Maintenance", "0550998877", true),
            (InactiveSupplierName, "0661223344", false),
        ];

        // CategoryLabel must equal a LabelFr in ExpenseCategoryRows, and SupplierName, when set,
        // must equal a name in DemoSupplierRows. IsDeductible is set per row and can differ from
        // the category default. The "Impôts & taxes" row is false although its category defaults
        // to true, and the "À reclasser" row is true although that category defaults to false.
        // AmountTtc is tax-inclusive, and the eight rows total 8300. PieceRef is null only on the
        // "À reclasser" row.
        DemoExpenseRows =
        [
            (95, ConsumablesCategoryLabel, "Composite et adhésifs", 2100m, "Dépôt Dentaire El Nasr", "FA-2211", true),
            (33, ConsumablesCategoryLabel, "Gants, masques et champs", 1300m, "Dépôt Dentaire El Nasr", "FA-2390", true),
            (0, ConsumablesCategoryLabel, "Anesthésiques et aiguilles", 800m, "Dépôt Dentaire El Nasr", "FA-2455", true),
            (62, "Énergie & télécom", "Électricité — bimestre", 1100m, null, "SONELGAZ-0912", true),
            (24, "Énergie & télécom", "Internet et ligne fixe", 800m, null, "AT-4471", true),
            (51, "Entretien & équipement", "Révision du compresseur", 1200m, "Technic Dentaire Maintenance", "FA-118", true),
            (8, "Impôts & taxes", "Timbre fiscal — formalité", 600m, null, "TF-2026-081", false),
            (3, "À reclasser", "Achat divers — ticket à classer", 400m, null, null, true),
        ];

        // Days 5 and 10 exist in every month, February included. CategoryLabel matches "Loyer" and
        // "Énergie & télécom" in ExpenseCategoryRows.
        DemoRecurringRows =
        [
            ("Loyer du cabinet", 25000m, 5, "Loyer"),
            ("Abonnement internet et téléphonie", 2400m, 10, "Énergie & télécom"),
        ];

        // DemoWorkOrderRows.LaboratoryName matches these names exactly. The first two laboratories
        // are active. The third is inactive, yet one Closed work order in DemoWorkOrderRows names
        // it, so an inactive laboratory still has history.
        DemoLaboratoryRows =
        [
            ("Laboratoire Ibn Sina", "0550334455", true),
            ("Laboratoire El Amel", "0770112233", true),
            ("Prothèse Dentaire El Djazaïr", "021778899", false),
        ];

        // Every date column counts days before the current day, so a negative value lies ahead;
        // PromisedDaysAgo values of −1 and −7 are promises not yet due. The set columns follow the
        // status: Draft has no impression or send date, and Sent has a send date but no receipt.
        // Received and Delivered have a receipt, Closed adds placement, and Cancelled stops after
        // the impression and gives a CancelReason. In the first row, creation and sending are 118
        // days ago, receipt 112 and placement 110. Linked rows set ExpenseDaysAgo to their last
        // date, and unlinked rows put 0 there. Teeth is comma-separated; 75 and 85 are primary
        // teeth.
        DemoWorkOrderRows =
        [
            (0, "Laboratoire Ibn Sina", "Couronne céramo-métallique", "Métal-céramique", "A2", "26", 3000m,
                WorkOrderStatus.Closed, 118, 118, 111, 118, 112, 110, true, 110, null),
            (5, "Prothèse Dentaire El Djazaïr", "Prothèse partielle amovible", "Résine", "A3", "14,15,24", 4500m,
                WorkOrderStatus.Closed, 140, 140, 133, 140, 139, 138, true, 138, null),
            (2, "Laboratoire Ibn Sina", "Bridge trois éléments", "Zircone", "A2", "45,46,47", 2500m,
                WorkOrderStatus.Delivered, 40, 40, 33, 40, 34, null, true, 34, null),
            (7, "Laboratoire Ibn Sina", "Couronne céramique", "Céramique", "B1", "36", 2800m,
                WorkOrderStatus.Received, 12, 12, 5, 12, 4, null, false, 0, null),
            (8, "Laboratoire El Amel", "Prothèse totale", "Résine", "A3", null, 6000m,
                WorkOrderStatus.Sent, 21, 21, 14, 21, null, null, false, 0, null),
            (11, "Laboratoire El Amel", "Couronne céramique", "Céramique", "A1", "24", 3200m,
                WorkOrderStatus.Sent, 3, 3, -1, 3, null, null, false, 0, null),
            (9, "Laboratoire Ibn Sina", "Mainteneur d'espace", null, null, "75,85", 0m,
                WorkOrderStatus.Draft, 0, null, -7, null, null, null, false, 0, null),
            (12, "Laboratoire El Amel", "Facette céramique", "Céramique", "B1", "11", 1800m,
                WorkOrderStatus.Cancelled, 55, 55, 48, null, null, null, false, 0, "Patient a renoncé au traitement esthétique."),
        ];

        // TemplateCode matches a code in SmsTemplateRows, and Body is final text with nothing left
        // to fill in. Status goes with the other columns: the Sent rows have one try and no
        // reason, the Failed row has three tries and a FailureReason, and the Cancelled row has
        // none. The DEBT_REMINDER to patient 0 quotes 18 000,00 DA, the total of that patient's
        // acts, against which DemoPaymentRows records no payment.
        DemoSmsRows =
        [
            (7, "APPT_REMINDER", "Rappel : votre RDV au cabinet dentaire Dr Benali le 20/08/2026 à 09:30. Empêchement ? Appelez le 0550142300.",
                SmsStatus.Sent, 1, null, 5),
            (9, "APPT_REMINDER", "Rappel : votre RDV au cabinet dentaire Dr Benali le 22/08/2026 à 10:00. Empêchement ? Appelez le 0550142300.",
                SmsStatus.Sent, 1, null, 3),
            (11, "APPT_REMINDER", "Rappel : votre RDV au cabinet dentaire Dr Benali le 23/08/2026 à 11:00. Empêchement ? Appelez le 0550142300.",
                SmsStatus.Sent, 1, null, 2),
            (0, "DEBT_REMINDER", "Cabinet dentaire Dr Benali : votre solde restant dû est de 18 000,00 DA. Merci de régulariser votre situation. Tél : 0550142300.",
                SmsStatus.Sent, 1, null, 6),
            (8, "APPT_REMINDER", "Rappel : votre RDV au cabinet dentaire Dr Benali le 22/08/2026 à 14:30. Empêchement ? Appelez le 0550142300.",
                SmsStatus.Failed, 3, "Le modem n'a pas repondu (AT+CMGS : timeout).", 3),
            (12, "APPT_REMINDER", "Rappel : votre RDV au cabinet dentaire Dr Benali le 27/08/2026 à 08:30. Empêchement ? Appelez le 0550142300.",
                SmsStatus.Cancelled, 0, null, 1),
        ];

        // The factor between dinar and centime amounts: 1500 DA is 1500 × 100 = 150000 centimes.
        // It is held as a decimal, so the product is exact.
        CentimesPerDinar = 100m;
    }
}
