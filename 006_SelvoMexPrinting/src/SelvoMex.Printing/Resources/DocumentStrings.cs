/*
 * Holds the labels of printed documents, with one French and one Arabic string for each key, and
 * returns them by language. Get looks a key up with ordinal, case-sensitive comparison. If the key
 * is missing, it returns the key string itself. If it is found, it returns the Arabic text when
 * the language is Ar and that text is not empty, and the French text in every other case. Format
 * passes Get's result as the pattern for string.Format with the invariant culture, which fills the
 * {0}, {1} markers. Keys gives named constants for some entries, and each one must match a
 * dictionary key exactly for the lookup to succeed.
 */
using System.Globalization;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Printing.Resources;

/// <summary>Libellés des documents imprimés, en français et en arabe. Une clé absente se rend
/// telle quelle ; un libellé arabe absent retombe sur le français.</summary>
public static class DocumentStrings
{
    /// <summary>Noms des clés appelées par constante.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant must match its Labels key character for character, because lookups are
        /// ordinal. A typo still compiles: Get then returns the constant's own text, such as
        /// "Doc_AmountDa", and that text appears on the printed page. Through Format, this entry
        /// turns an amount of 1500 into "1500 DA" in French or "1500 دج" in Arabic.
        /// </summary>
        public const string DocAmountDa = "Doc_AmountDa";
        /// <summary>
        /// This label has no marker, so it reads through Get. Passing it to Format with arguments
        /// does no harm, because string.Format ignores any argument that the pattern never
        /// references.
        /// </summary>
        public const string DocDate = "Doc_Date";
        /// <summary>
        /// The {0} value is formatted with the invariant culture and not the machine's culture. A
        /// date passed as a raw value therefore does not follow French or Arabic conventions, so
        /// callers who need a particular layout must pass a string they have already formatted.
        /// </summary>
        public const string DocIssuedOn = "Doc_IssuedOn";
        public const string DocQuoteTitle = "Doc_Quote_Title";
        public const string DocQuoteVersion = "Doc_Quote_Version";
        /// <summary>
        /// With Format and the argument 30, this gives "Devis valable 30 jours." in French and "هذا
        /// العرض صالح لمدة 30 يوما." in Arabic. If the argument is missing, string.Format throws a
        /// FormatException, because the pattern references index 0.
        /// </summary>
        public const string DocQuoteValidity = "Doc_Quote_Validity";
        /// <summary>
        /// This is a plain prompt line with no marker, so it reads through Get. The French and
        /// Arabic texts keep their colon in different positions, so callers should render the label
        /// as it stands and not append their own punctuation.
        /// </summary>
        public const string DocQuoteConsent = "Doc_Quote_Consent";
        public const string DocInvoiceTitle = "Doc_Invoice_Title";
        /// <summary>
        /// "N°" is only the caption. The document number itself is printed separately, so this
        /// label works as a plain lookup with no arguments.
        /// </summary>
        public const string DocBillingNumber = "Doc_Billing_Number";
        public const string DocBillingRecipient = "Doc_Billing_Recipient";
        /// <summary>
        /// The five column-header keys from here to DocBillingColTotal carry no markers and are
        /// meant for Get. Their Arabic texts are in logical order, so any right-to-left display
        /// ordering happens where the text is drawn, not here.
        /// </summary>
        public const string DocBillingColDesignation = "Doc_Billing_ColDesignation";
        public const string DocBillingColTooth = "Doc_Billing_ColTooth";
        public const string DocBillingColQuantity = "Doc_Billing_ColQuantity";
        public const string DocBillingColUnitPrice = "Doc_Billing_ColUnitPrice";
        public const string DocBillingColTotal = "Doc_Billing_ColTotal";
        /// <summary>
        /// "Total" and "المجموع" are plain captions. The summed amount has to be supplied
        /// separately, for example through DocAmountDa.
        /// </summary>
        public const string DocBillingTotal = "Doc_Billing_Total";
        public const string DocBillingStamp = "Doc_Billing_Stamp";
        public const string DocCareSheetTitle = "Doc_CareSheet_Title";
        /// <summary>
        /// This pattern uses two markers, {0} and {1}, for the start and the end of the period, so
        /// Format needs at least two arguments. With only one argument, string.Format throws a
        /// FormatException for index 1.
        /// </summary>
        public const string DocCareSheetPeriod = "Doc_CareSheet_Period";
        /// <summary>
        /// This is the caption to use instead of DocCareSheetPeriod when no range applies. It has
        /// no markers, so it reads through Get.
        /// </summary>
        public const string DocCareSheetPeriodAll = "Doc_CareSheet_PeriodAll";
        public const string DocCareSheetColDate = "Doc_CareSheet_ColDate";
        public const string DocCareSheetColAct = "Doc_CareSheet_ColAct";
        /// <summary>
        /// This key has the same French text as DocBillingColTooth, but it is a separate entry.
        /// Editing one of them does not change the other.
        /// </summary>
        public const string DocCareSheetColTooth = "Doc_CareSheet_ColTooth";
        public const string DocCareSheetColNote = "Doc_CareSheet_ColNote";
        /// <summary>
        /// With Format and the count 3, this gives "3 acte(s)" in French and "عدد الأعمال: 3" in
        /// Arabic. The French text hedges the plural with "(s)", so no plural selection is done
        /// here.
        /// </summary>
        public const string DocCareSheetTotalActs = "Doc_CareSheet_TotalActs";
    }

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive: "doc_date" misses and comes back
    /// unchanged as "doc_date". Entries use indexer initializers, so a repeated key silently
    /// replaces the earlier pair instead of throwing. The dictionary is filled once, in static
    /// initialization, and is only read afterwards. An empty Arabic string makes Get fall back to
    /// the French text.
    /// </summary>
    private static readonly Dictionary<string, (string Fr, string Ar)> Labels = new(StringComparer.Ordinal)
    {
        // Commun
        ["Doc_AmountDa"] = ("{0} DA", "{0} دج"),
        ["Doc_Date"] = ("Date", "التاريخ"),
        ["Doc_IssuedOn"] = ("Émis le {0}", "صدر في {0}"),
        ["Doc_Patient"] = ("Patient", "المريض"),
        ["Doc_Signature"] = ("Signature et cachet", "الإمضاء والختم"),
        ["Doc_NumberPending"] = ("Numéro en attente", "الرقم قيد الإسناد"),
        ["Doc_PageLabel"] = ("Page", "صفحة"),
        ["Doc_Duplicata"] = ("DUPLICATA", "نسخة ثانية"),
        ["Doc_TrialWatermark"] = ("VERSION D'ESSAI", "نسخة تجريبية"),
        ["Doc_TrialWatermarkProduct"] = ("Document établi avec SelvoMex en période d'essai", "وثيقة أعدت ببرنامج SelvoMex خلال الفترة التجريبية"),
        ["Doc_Fiscal_Advisory"] = ("Document indicatif : il ne remplace pas la déclaration officielle.", "وثيقة إرشادية: لا تعوض التصريح الرسمي."),
        ["Doc_Fiscal_Provisional"] = ("PROVISOIRE — période non clôturée", "مؤقت — الفترة غير مقفلة"),
        ["Doc_FiscalNif"] = ("NIF", "رقم التعريف الجبائي"),
        ["Doc_FiscalNis"] = ("NIS", "رقم التعريف الإحصائي"),
        ["Doc_FiscalArticle"] = ("Article", "المادة الضريبية"),
        ["Doc_PaymentMethod_Cash"] = ("Espèces", "نقدا"),
        ["Doc_PaymentMethod_Card"] = ("Carte bancaire", "بطاقة بنكية"),
        ["Doc_PaymentMethod_Cheque"] = ("Chèque", "صك"),
        ["Doc_PaymentMethod_BankTransfer"] = ("Virement", "تحويل بنكي"),

        // Ordonnance
        ["Doc_Prescription_Title"] = ("ORDONNANCE", "وصفة طبية"),
        ["Doc_Prescription_Age"] = ("Âge", "السن"),
        ["Doc_Prescription_AgeYears"] = ("{0} ans", "{0} سنة"),
        ["Doc_Prescription_AgeMonths"] = ("{0} mois", "{0} شهر"),
        ["Doc_Prescription_Weight"] = ("Poids", "الوزن"),
        ["Doc_Prescription_WeightValue"] = ("{0} kg", "{0} كغ"),
        ["Doc_Prescription_Duration"] = ("Pendant {0} jours", "لمدة {0} يوم"),

        // Ticket de rendez-vous
        ["Doc_AppointmentTicket_Title"] = ("TICKET DE RENDEZ-VOUS", "تذكرة موعد"),
        ["Doc_AppointmentTicket_DateTime"] = ("Date et heure", "التاريخ والساعة"),
        ["Doc_AppointmentTicket_Practitioner"] = ("Praticien", "الطبيب المعالج"),
        ["Doc_AppointmentTicket_Reason"] = ("Motif", "السبب"),

        // Reçu de paiement
        ["Doc_PaymentTicket_Title"] = ("REÇU DE PAIEMENT", "وصل دفع"),
        ["Doc_PaymentTicket_ReversalTitle"] = ("REÇU DE REMBOURSEMENT", "وصل استرجاع"),
        ["Doc_PaymentTicket_Amount"] = ("Montant payé", "المبلغ المدفوع"),
        ["Doc_PaymentTicket_ReversedAmount"] = ("Montant remboursé", "المبلغ المسترجع"),
        ["Doc_PaymentTicket_Method"] = ("Mode de paiement", "طريقة الدفع"),
        ["Doc_PaymentTicket_Outstanding"] = ("Reste à payer", "المبلغ المتبقي"),
        ["Doc_PaymentTicket_DateTime"] = ("Date et heure", "التاريخ والساعة"),
        ["Doc_PaymentTicket_ReversalNotice"] = ("Ce reçu annule un paiement antérieur.", "يلغي هذا الوصل دفعا سابقا."),

        // Devis et facture
        ["Doc_Quote_Title"] = ("DEVIS", "عرض أسعار"),
        ["Doc_Quote_Version"] = ("Version", "النسخة"),
        ["Doc_Quote_Validity"] = ("Devis valable {0} jours.", "هذا العرض صالح لمدة {0} يوما."),
        ["Doc_Quote_Consent"] = ("Bon pour accord — date et signature du patient :", "موافقة المريض — التاريخ والإمضاء:"),
        ["Doc_Invoice_Title"] = ("FACTURE", "فاتورة"),
        ["Doc_Billing_Number"] = ("N°", "الرقم"),
        ["Doc_Billing_Recipient"] = ("Destinataire", "المرسل إليه"),
        ["Doc_Billing_ColDesignation"] = ("Désignation", "البيان"),
        ["Doc_Billing_ColTooth"] = ("Dent", "السن"),
        ["Doc_Billing_ColQuantity"] = ("Qté", "الكمية"),
        ["Doc_Billing_ColUnitPrice"] = ("Prix unitaire", "سعر الوحدة"),
        ["Doc_Billing_ColTotal"] = ("Montant", "المبلغ"),
        ["Doc_Billing_Total"] = ("Total", "المجموع"),
        ["Doc_Billing_Stamp"] = ("Cachet et signature", "الختم والإمضاء"),

        // Fiche de soins
        ["Doc_CareSheet_Title"] = ("FICHE DE SOINS", "بطاقة العلاج"),
        ["Doc_CareSheet_Period"] = ("Du {0} au {1}", "من {0} إلى {1}"),
        ["Doc_CareSheet_PeriodAll"] = ("Tous les soins", "كل العلاجات"),
        ["Doc_CareSheet_ColDate"] = ("Date", "التاريخ"),
        ["Doc_CareSheet_ColAct"] = ("Acte", "العمل"),
        ["Doc_CareSheet_ColTooth"] = ("Dent", "السن"),
        ["Doc_CareSheet_ColNote"] = ("Remarque", "ملاحظة"),
        ["Doc_CareSheet_TotalActs"] = ("{0} acte(s)", "عدد الأعمال: {0}"),

        // Certificat médical
        ["Doc_Certificate_Title"] = ("CERTIFICAT MÉDICAL", "شهادة طبية"),
        ["Doc_Certificate_Body"] = (
            "Je soussigné(e), {0}, certifie avoir reçu en consultation {1} le {2}, de {3} à {4}. " +
            "Certificat délivré à la demande de l'intéressé(e) pour servir et valoir ce que de droit.",
            "أنا الممضي أسفله، {0}، أشهد أنني استقبلت {1} في فحص طبي يوم {2} من الساعة {3} إلى الساعة {4}. " +
            "سلمت هذه الشهادة بطلب من المعني للإدلاء بها في حدود ما يسمح به القانون."),

        // Relevé du débiteur
        ["Doc_DebtorStatement_Title"] = ("RELEVÉ DE SOLDE", "كشف الرصيد المستحق"),
        ["Doc_DebtorStatement_AsOf"] = ("Arrêté au {0}", "موقوف بتاريخ {0}"),
        ["Doc_DebtorStatement_ColDate"] = ("Date", "التاريخ"),
        ["Doc_DebtorStatement_ColAct"] = ("Acte", "العمل"),
        ["Doc_DebtorStatement_ColAmount"] = ("Montant", "المبلغ"),
        ["Doc_DebtorStatement_ColDueDate"] = ("Échéance", "تاريخ الاستحقاق"),
        ["Doc_DebtorStatement_ColState"] = ("État", "الحالة"),
        ["Doc_DebtorStatement_TotalDue"] = ("Total dû", "المجموع المستحق"),
        ["Doc_DebtorStatement_LastPayment"] = ("Dernier paiement le {0}", "آخر دفع في {0}"),
        ["Doc_DebtorStatement_NoPayment"] = ("Aucun paiement enregistré", "لا يوجد أي دفع مسجل"),
        ["Doc_DebtorStatement_Schedule"] = ("Échéancier", "جدول الأقساط"),
        ["Doc_Installment_Paid"] = ("Payée", "مدفوع"),
        ["Doc_Installment_Overdue"] = ("En retard", "متأخر"),
        ["Doc_Installment_Upcoming"] = ("À venir", "قادم"),

        // Bon de laboratoire
        ["Doc_WorkOrder_Title"] = ("BON DE LABORATOIRE", "طلب أشغال المخبر"),
        ["Doc_WorkOrder_Recipient"] = ("Laboratoire destinataire", "المخبر المرسل إليه"),
        ["Doc_WorkOrder_LaboratoryPhone"] = ("Tél.", "الهاتف"),
        ["Doc_WorkOrder_ImpressionDate"] = ("Empreinte", "تاريخ البصمة"),
        ["Doc_WorkOrder_SentAt"] = ("Envoyé le", "أرسل في"),
        ["Doc_WorkOrder_PromisedDate"] = ("Livraison prévue", "التسليم المتوقع"),
        ["Doc_WorkOrder_Work"] = ("Travail demandé", "العمل المطلوب"),
        ["Doc_WorkOrder_WorkType"] = ("Nature", "النوع"),
        ["Doc_WorkOrder_Material"] = ("Matériau", "المادة"),
        ["Doc_WorkOrder_Shade"] = ("Teinte", "اللون"),
        ["Doc_WorkOrder_Teeth"] = ("Dents (FDI)", "الأسنان (FDI)"),
        ["Doc_WorkOrder_Cost"] = ("Coût", "التكلفة"),
        ["Doc_WorkOrder_Notes"] = ("Remarques", "ملاحظات"),

        // Bulletin de paie
        ["Doc_Payslip_Title"] = ("BULLETIN DE PAIE", "كشف الراتب"),
        ["Doc_Payslip_Cnas"] = ("N° de sécurité sociale : {0}", "رقم الضمان الاجتماعي: {0}"),
        ["Doc_Payslip_PostSalary"] = ("Salaire de poste", "أجر المنصب"),
        ["Doc_Payslip_Allowances"] = ("Indemnités", "التعويضات"),
        ["Doc_Payslip_Gross"] = ("Salaire brut", "الأجر الخام"),
        ["Doc_Payslip_CnasEmployee"] = ("Retenue CNAS", "اقتطاع الضمان الاجتماعي"),
        ["Doc_Payslip_IrgBase"] = ("Base imposable IRG", "الوعاء الخاضع للضريبة على الدخل الإجمالي"),
        ["Doc_Payslip_Irg"] = ("IRG retenu", "الضريبة على الدخل الإجمالي المقتطعة"),
        ["Doc_Payslip_Net"] = ("Net à payer", "الصافي للدفع"),
        ["Doc_Payslip_EmployerShare"] = ("Part patronale CNAS : {0} DA", "حصة المستخدم في الضمان الاجتماعي: {0} دج"),
        ["Doc_Payslip_IssuedOn"] = ("Établi le {0}", "حرر في {0}"),

        // CASNOS
        ["Doc_Casnos_Title"] = ("FICHE DE COTISATION CASNOS", "بطاقة اشتراك كاسنوس"),
        ["Doc_Casnos_Year"] = ("Année {0}", "سنة {0}"),
        ["Doc_Casnos_DeclaredIncome"] = ("Revenu déclaré", "الدخل المصرح به"),
        ["Doc_Casnos_RetainedBase"] = ("Assiette retenue", "الوعاء المعتمد"),
        ["Doc_Casnos_Rate"] = ("Taux", "النسبة"),
        ["Doc_Casnos_Due"] = ("Cotisation due", "الاشتراك المستحق"),
        ["Doc_Casnos_PaidOn"] = ("Payée le {0} : {1} DA", "دفع في {0}: {1} دج"),
        ["Doc_Casnos_Reference"] = ("Référence : {0}", "المرجع: {0}"),
        ["Doc_Casnos_IssuedOn"] = ("Établie le {0}", "حررت في {0}"),

        // G50
        ["Doc_G50_Title"] = ("G50 — ÉTAT MIROIR", "نسخة مطابقة للتصريح ج50"),
        ["Doc_Form_Title"] = ("Formulaire {0}", "استمارة {0}"),
        ["Doc_G50_Period"] = ("Période : {0}", "الفترة: {0}"),
        ["Doc_G50_Status"] = ("Statut : {0}", "الحالة: {0}"),
        ["Doc_G50_Code"] = ("Code", "الرمز"),
        ["Doc_G50_Rubric"] = ("Rubrique", "البند"),
        ["Doc_G50_Base"] = ("Base", "الوعاء"),
        ["Doc_G50_Rate"] = ("Taux", "النسبة"),
        ["Doc_G50_Amount"] = ("Montant", "المبلغ"),
        ["Doc_G50_Total"] = ("Total à payer : {0} DA", "المجموع الواجب دفعه: {0} دج"),
        ["Doc_G50_FiledOn"] = ("Déposé le {0}", "أودع في {0}"),
        ["Doc_G50_PaidOn"] = ("Payé le {0}", "دفع في {0}"),
        ["Doc_G50_IssuedOn"] = ("Édité le {0}", "طبع في {0}"),

        // Livre des recettes et des dépenses
        ["Doc_Ledger_Title"] = ("LIVRE DES RECETTES ET DES DÉPENSES", "سجل الإيرادات والنفقات"),
        ["Doc_Ledger_Revenues"] = ("Recettes", "الإيرادات"),
        ["Doc_Ledger_Expenses"] = ("Dépenses", "النفقات"),
        ["Doc_Ledger_Empty"] = ("Aucune écriture", "لا توجد قيود"),
        ["Doc_Ledger_Order"] = ("N°", "الرقم"),
        ["Doc_Ledger_Date"] = ("Date", "التاريخ"),
        ["Doc_Ledger_Label"] = ("Libellé", "البيان"),
        ["Doc_Ledger_Method"] = ("Mode", "طريقة الدفع"),
        ["Doc_Ledger_Category"] = ("Catégorie", "الفئة"),
        ["Doc_Ledger_Amount"] = ("Montant", "المبلغ"),
        ["Doc_Ledger_DailyTotal"] = ("Total du {0}", "مجموع يوم {0}"),
        ["Doc_Ledger_MonthlyTotal"] = ("Total du mois", "مجموع الشهر"),
        ["Doc_Ledger_IssuedOn"] = ("Édité le {0}", "طبع في {0}"),

        // Stock et rapports
        ["Doc_StockTake_Title"] = ("INVENTAIRE DU {0}", "جرد يوم {0}"),
        ["Doc_StockTake_Draft"] = ("Brouillon — inventaire non validé", "مسودة — جرد غير مصادق عليه"),
        ["Doc_StockTake_ColItem"] = ("Article", "المادة"),
        ["Doc_StockTake_ColUnit"] = ("Unité", "الوحدة"),
        ["Doc_StockTake_ColTheoretical"] = ("Théorique", "النظري"),
        ["Doc_StockTake_ColCounted"] = ("Compté", "المعدود"),
        ["Doc_StockTake_ColDifference"] = ("Écart", "الفارق"),
        ["Doc_StockTake_ColValue"] = ("Valeur", "القيمة"),
        ["Doc_StockTake_Summary"] = ("{0} ligne(s) comptée(s), {1} écart(s)", "الأسطر المعدودة: {0}، الفوارق: {1}"),
        ["Doc_StockTake_Signature"] = ("Visa du responsable", "تأشيرة المسؤول"),
        ["Doc_StockPeriod_Title"] = ("BILAN DE LA PÉRIODE", "حصيلة الفترة"),
        ["Doc_StockPeriod_Period"] = ("Du {0} au {1}", "من {0} إلى {1}"),
        ["Doc_StockPeriod_Revenue"] = ("Recettes", "الإيرادات"),
        ["Doc_StockPeriod_Expense"] = ("Dépenses", "النفقات"),
        ["Doc_StockPeriod_Net"] = ("Solde net", "الرصيد الصافي"),
        ["Doc_StockPeriod_ByCategory"] = ("Dépenses par catégorie", "النفقات حسب الفئة"),
        ["Doc_StockPeriod_ByMethod"] = ("Recettes par mode de paiement", "الإيرادات حسب طريقة الدفع"),
        ["Doc_Report_Empty"] = ("Aucune donnée pour cette période", "لا توجد معطيات لهذه الفترة"),
        ["Doc_Report_Filters"] = ("Filtres : {0}", "عوامل التصفية: {0}"),
    };

    /// <summary>Le libellé de <paramref name="key"/> dans <paramref name="language"/>.</summary>
    public static string Get(string key, Language language) =>
        Labels.TryGetValue(key, out var label)
            ? (language == Language.Ar && label.Ar.Length > 0 ? label.Ar : label.Fr)
            : key;

    /// <summary>Le libellé de <paramref name="key"/> dont les marques {0}, {1}... reçoivent
    /// <paramref name="args"/>.</summary>
    public static string Format(string key, Language language, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, Get(key, language), args);
}
