/*
 * Renders each printable document type with QuestPDF from one fixed cabinet identity, patient, day
 * and payload, then reads the PDF back through PdfText to assert on the text actually drawn. Check
 * is the shared path for all of them. It generates the PDF and can pin the page count. It requires
 * the trial watermark on each page exactly when the payload is a trial, and finds each expected
 * string anywhere in the extracted text. The invoice, ledger and report tables are long enough to
 * spill onto several pages, so AssertNumbered can check the "Page i / n" footer. Expected amounts
 * are built with MoneyFormat.FromCentimes rather than written as literals.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;
using SelvoMex.Printing.Documents;
using SelvoMex.Printing.Header;

namespace SelvoMex.Tests.Printing;

/// <summary>Chaque document de SelvoMex.Printing rendu en PDF depuis une charge utile, puis relu.</summary>
public class DocumentPdfTests
{
    /// <summary>
    /// The watermark text; Check tests for it in both directions on each page.
    /// </summary>
    private const string Trial = "VERSION D'ESSAI";
    /// <summary>
    /// The first fiscal number is the one the invoice test expects after "NIF".
    /// </summary>
    private static readonly CabinetIdentityDto Cabinet = new("Cabinet Dentaire El Amel", "عيادة الأمل لطب الأسنان",
        "Dr Karim Haddad — chirurgien-dentiste", "د. كريم حداد", "12 rue Didouche Mourad, Alger", "الجزائر",
        "0555 12 34 56", "", "contact@elamel.dz", "", true, new CabinetFiscalIdentityDto("000016001234567", "0987654321", "16012345678"));
    /// <summary>
    /// Composed once from the cabinet and passed to every document.
    /// </summary>
    private static readonly PrintHeaderModel Header = PrintHeaderComposer.Compose(Cabinet);
    /// <summary>
    /// The patient code is what the ticket tests look for.
    /// </summary>
    private static readonly DocumentPatientDto Patient = new("Amina Benali", "P-000123", 34, null);
    /// <summary>
    /// Every model's dates are this day or offsets from it, so expected strings such as "Du … au …"
    /// ranges follow from it.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 3, 14);
    /// <summary>
    /// Only the quote receives these logo bytes; every other document gets an empty array or null,
    /// so rendering without a logo is covered too.
    /// </summary>
    private static readonly byte[] Logo = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>
    /// The document number is shared by all payloads, and the prescription test expects it on the
    /// page; only the type, trial flag and language vary.
    /// </summary>
    private static DocumentPayloadDto Payload(DocumentType type, bool trial, Language language = Language.Fr) =>
        new(type, language, "DOC-2026-0042", false, 1, Cabinet, IsTrial: trial);

    /// <summary>
    /// Keeps expected amounts in step with the formatter instead of hard-coding separator
    /// characters.
    /// </summary>
    private static string Da(long cts) => MoneyFormat.FromCentimes(cts);

    /// <summary>Un texte arabe tel que la page le dessine, de gauche à droite.</summary>
    private static string Visual(string arabic) => new(arabic.Reverse().ToArray());

    /// <summary>Rend le document, vérifie le nombre de pages, le filigrane d'essai sur chaque page
    /// et la présence de chaque texte attendu ; renvoie le texte des pages.</summary>
    private static List<string> Check(Action<IDocumentContainer> compose, bool trial, int? pages, params string[] expected)
    {
        // Pages returns one string per rendered page, in drawing order.
        var text = PdfText.Pages(Document.Create(compose).GeneratePdf());
        // Multi-page tests pass null because their exact page count depends on layout;
        // AssertNumbered covers them instead.
        if (pages is { } count) Assert.Equal(count, text.Count);
        // Equality rather than Contains, so a non-trial document fails if the watermark appears on
        // any page.
        Assert.All(text, page => Assert.Equal(trial, page.Contains(Trial)));
        var all = string.Concat(text);
        Assert.All(expected, e => Assert.Contains(e, all));
        return text;
    }

    /// <summary>Plusieurs pages, chacune numérotée « Page i / n » avec n = nombre de pages.</summary>
    private static void AssertNumbered(List<string> pages)
    {
        // Guards the multi-page tests: if a table ever fits on one page, the numbering check would
        // prove nothing.
        Assert.True(pages.Count > 1);
        // Page i must show i + 1 over the total, e.g. "Page 2 / 3" on the second of three pages.
        for (var i = 0; i < pages.Count; i++) Assert.Contains($"Page {i + 1} / {pages.Count}", pages[i]);
    }

    [Fact]
    public void Prescription()
    {
        // The weight 61.5 is expected as "61,5 kg" and the 7-day duration as "Pendant 7 jours";
        // the second line has no duration.
        var model = new PrescriptionDocumentDto(1, Day, Patient, "Dr Karim Haddad", 61.5,
            [new("Amoxicilline 1 g", "1 comprimé matin et soir", 7), new("Paracétamol 1000", "Si douleur", null)], "Revoir dans 8 jours");
        Check(c => PrescriptionDocument.Compose(c, Payload(DocumentType.Prescription, true), model, Header, []), true, 1,
            "Amina Benali", "ORDONNANCE", "Amoxicilline 1 g", "Pendant 7 jours", "61,5 kg", "14/03/2026", "DOC-2026-0042");
    }

    /// <summary>
    /// Each line total is unit price × quantity (500000 × 2 = 1000000), and the two totals sum to
    /// the quote's 1250000.
    /// </summary>
    private static readonly BillingLineDto[] Lines =
        [new(new("Détartrage", "تنظيف"), null, 1, 250000, 250000), new(new("Composite", "حشو"), 36, 2, 500000, 1000000)];

    [Fact]
    public void Quote()
    {
        // The validity of 30 is expected as "Devis valable 30 jours.".
        var model = new QuoteDocumentDto(3, "DEV-2026-0007", 2, Day, Patient, "Plan", Lines, 1250000, "douze mille cinq cents dinars", 30);
        Check(c => BillingDocument.ComposeQuote(c, Payload(DocumentType.Quote, false), model, Header, Logo), false, 1,
            "Amina Benali", "DEVIS", "DEV-2026-0007", "Composite", Da(500000), Da(1250000) + " DA",
            "douze mille cinq cents dinars", "Devis valable 30 jours.", "Page 1 / 1");
    }

    [Fact]
    public void Invoice_over_several_pages_repeats_the_table_header()
    {
        // Seventy lines, with unit prices 100001 to 100070 and tooth numbers 11 + i % 8 cycling
        // through 11 to 18.
        var lines = Enumerable.Range(1, 70).Select(i => new BillingLineDto(new($"Acte {i:00}", ""), 11 + i % 8, 1, 100000 + i, 100000 + i)).ToList();
        // The total is 70 × 100000 + (1 + … + 70) = 7000000 + 2485 = 7002485 centimes.
        var total = lines.Sum(l => l.LineTotalCts);
        var model = new InvoiceDocumentDto(4, "FAC-2026-0100", Day, Patient, lines, total, "sept millions cent deux mille quatre cent quatre-vingt-cinq dinars", "Réglée");
        var pages = Check(c => BillingDocument.ComposeInvoice(c, Payload(DocumentType.Invoice, true), model, Header, []), true, null,
            "Amina Benali", "FACTURE", "FAC-2026-0100", "Acte 01", "Acte 70", Da(100070), Da(total) + " DA",
            "sept millions cent deux mille quatre cent quatre-vingt-cinq dinars", "NIF 000016001234567");
        AssertNumbered(pages);
        // The "Désignation" column title must appear on every page, which shows the table header
        // is repeated after each break.
        Assert.All(pages, page => Assert.Contains("Désignation", page));
    }

    [Fact]
    public void CareSheet()
    {
        // The range runs from 30 days before the fixed day to the day itself. Two visits carry
        // three acts in all, hence "3 acte(s)".
        var model = new CareSheetDocumentDto(9, Patient, Day.AddDays(-30), Day,
            [new(Day.AddDays(-20), [new(new("Extraction", "قلع"), 48, "sous anesthésie"), new(new("Radio", "أشعة"), null, null)]),
             new(Day, [new(new("Contrôle", "مراقبة"), null, "RAS")])], Day);
        Check(c => CareSheetDocument.Compose(c, Payload(DocumentType.CareSheet, false), model, Header, []), false, 1,
            "Amina Benali", "FICHE DE SOINS", "Du 12/02/2026 au 14/03/2026", "Extraction", "sous anesthésie", "3 acte(s)", "Page 1 / 1");
    }

    [Fact]
    public void PaymentTicket()
    {
        var model = new PaymentTicketDocumentDto(5, Patient, 350000, PaymentMethod.Cheque, 120000, new DateTime(2026, 3, 14, 9, 30, 0), Day);
        // The cheque method is expected as "Chèque", and both amounts must appear with the DA
        // suffix.
        Check(c => PaymentTicketDocument.Compose(c, Payload(DocumentType.PaymentTicket, true), model, Header, []), true, 1,
            "Amina Benali", "REÇU DE PAIEMENT", Da(350000) + " DA", Da(120000) + " DA", "Chèque", "14/03/2026 09:30", "P-000123");
    }

    [Fact]
    public void AppointmentTicket_in_arabic()
    {
        var model = new AppointmentTicketDocumentDto(6, Patient, new DateTime(2026, 3, 20, 14, 15, 0), "Dr Karim Haddad", "Contrôle", Day);
        // Arabic captions are expected reversed, because PdfText yields glyphs left to right as
        // drawn; Latin fields such as the practitioner and patient code stay as typed.
        Check(c => AppointmentTicketDocument.Compose(c, Payload(DocumentType.AppointmentTicket, false, Language.Ar), model, Header, null), false, 1,
            "Amina Benali", Visual("تذكرة موعد"), Visual("الطبيب المعالج : "), "20/03/2026 14:15", "Dr Karim Haddad", "P-000123");
    }

    [Fact]
    public void WorkOrder()
    {
        var model = new WorkOrderDocumentDto(7, "BL-2026-0012", Patient, "Labo Dentaire Atlas", "021 23 45 67", "Blida", "Couronne céramo-métallique",
            "Zircone", "A2", "36", "Urgent", Day, Day, Day.AddDays(10), 1800000, true, Day);
        // "24/03/2026" is the expected date ten days after the fixed day, taken from the model's
        // third date field.
        Check(c => WorkOrderDocument.Compose(c, Payload(DocumentType.WorkOrderDoc, false), model, Header, []), false, 1,
            "Amina Benali", "BON DE LABORATOIRE", "BL-2026-0012", "Labo Dentaire Atlas", "24/03/2026", Da(1800000) + " DA");
    }

    [Fact]
    public void Payslip()
    {
        // Month 2 is expected as "février 2026". The 540000 deduction is expected as a negative
        // amount, and the 1560000 employer share comes with its label.
        var model = new PayslipDocumentDto("Yacine Merabet", "Assistant dentaire", "123456789012", 2026, 2, 6000000, 5500000, 500000, 540000, 1560000, 5460000, 420000, 5040000, Day);
        Check(c => PayslipDocument.Compose(c, Payload(DocumentType.Payslip, true), model, Header, []), true, 1,
            "Yacine Merabet", "BULLETIN DE PAIE", "février 2026", Da(6000000), Da(-540000), Da(5040000), "Part patronale CNAS : " + Da(1560000));
    }

    [Fact]
    public void CasnosSheet()
    {
        var model = new CasnosSheetDocumentDto(2025, 480000000, 480000000, 15, 72000000, 72000000, Day, "CAS-778", Day);
        // The integer rate 15 is printed as "15 %".
        Check(c => CasnosSheetDocument.Compose(c, Payload(DocumentType.CasnosSheet, false), model, Header, []), false, 1,
            "FICHE DE COTISATION CASNOS", "Année 2025", Da(480000000), Da(72000000), "15 %", "Référence : CAS-778", "Document indicatif");
    }

    [Fact]
    public void G50Mirror()
    {
        // The rate 1.5 is printed as "1,5 %", and the first line has no rate. The total 555000 is
        // 420000 + 135000.
        var model = new G50MirrorDocumentDto("2026-02", [new("E1M", "IRG salaires", 5460000, null, 420000), new("TAP", "TAP", 9000000, 1.5, 135000)],
            555000, "Déposé", Day, null, Day);
        Check(c => G50MirrorDocument.Compose(c, Payload(DocumentType.G50Mirror, true), model, Header, []), true, 1,
            "G50", "Période : 2026-02", "IRG salaires", "1,5 %", Da(135000), "Total à payer : " + Da(555000) + " DA", "Page 1 / 1");
    }

    [Fact]
    public void LedgerBook_over_several_pages()
    {
        // Sixty revenues alternate between card and cash. The day 1 + i / 3 uses integer division,
        // so it runs from 1 to 21, and 60 × 200000 equals the 12000000 revenue total.
        var revenues = Enumerable.Range(1, 60).Select(i => new LedgerLineDto(i, new DateOnly(2026, 2, 1 + i / 3), $"Consultation {i}",
            i % 2 == 0 ? PaymentMethod.Cash : PaymentMethod.Card, new("Soins", ""), 200000)).ToList();
        var model = new LedgerBookDocumentDto(2026, 2, true, revenues, 12000000, [new(1, new DateOnly(2026, 2, 3), "Loyer", null, new("Loyer", "كراء"), 8000000)], 8000000, Day);
        var pages = Check(c => LedgerBookDocument.Compose(c, Payload(DocumentType.LedgerBook, false), model, Header, []), false, null,
            "LIVRE DES RECETTES", "Consultation 60", "Espèces", "Carte bancaire", Da(12000000), Da(8000000), "Total du mois");
        AssertNumbered(pages);
    }

    [Fact]
    public void DebtorStatement()
    {
        // The two instalments of 1250000 cover the 2500000 balance; the one dated before the fixed
        // day is in the Overdue state and is expected as "En retard".
        var model = new DebtorStatementDocumentDto(9, Patient, [new(Day.AddDays(-40), new("Couronne", "تاج"), 2500000)], 2500000,
            new DateTime(2026, 2, 1), [new(Day.AddDays(10), 1250000, InstallmentState.Upcoming), new(Day.AddDays(-5), 1250000, InstallmentState.Overdue)], Day);
        Check(c => DebtorStatementDocument.Compose(c, Payload(DocumentType.DebtorStatement, true), model, Header, []), true, 1,
            "Amina Benali", "RELEVÉ DE SOLDE", "Couronne", Da(2500000) + " DA", Da(1250000) + " DA", "En retard", "Dernier paiement le 01/02/2026");
    }

    [Fact]
    public void MedicalCertificate()
    {
        // The start and end times are expected as "de 09:00 à 09:45".
        var model = new MedicalCertificateDocumentDto(10, Patient, "Dr Karim Haddad", Day, new TimeOnly(9, 0), new TimeOnly(9, 45), Day);
        Check(c => MedicalCertificateDocument.Compose(c, Payload(DocumentType.MedicalCertificate, false), model, Header, []), false, 1,
            "Amina Benali", "CERTIFICAT MÉDICAL", "Dr Karim Haddad", "de 09:00 à 09:45");
    }

    [Fact]
    public void StockTakeReport()
    {
        // The first line counts 18 against 20 expected, a gap of −2 valued at −90000. The summary
        // counts two lines and one discrepancy.
        var model = new StockTakeReportDocumentDto(11, Day, StockTakeStatus.Draft, "Inventaire trimestriel",
            [new("Gants nitrile", "boîte", 20, 18, -2, -90000), new("Anesthésique", "carpule", 50, 50, 0, null)], 2, 1, -90000, Day);
        Check(c => StockTakeReportDocument.Compose(c, Payload(DocumentType.StockTakeReport, true), model, Header, []), true, 1,
            "INVENTAIRE DU 14/03/2026", "Brouillon", "Gants nitrile", "-2", Da(-90000) + " DA", "2 ligne(s) comptée(s), 1 écart(s)");
    }

    [Fact]
    public void StockPeriodReport()
    {
        // The balance 4000000 is revenue 12000000 minus expenses 8000000; the bank-transfer method
        // is expected as "Virement".
        var model = new StockPeriodReportDocumentDto(new DateOnly(2026, 2, 1), new DateOnly(2026, 2, 28), 12000000, 8000000, 4000000,
            [new(new("Fournitures", "لوازم"), 8000000, 4)], [new(PaymentMethod.BankTransfer, 12000000, 31)], Day);
        Check(c => StockPeriodReportDocument.Compose(c, Payload(DocumentType.StockPeriodReport, false), model, Header, []), false, 1,
            "BILAN DE LA PÉRIODE", "Du 01/02/2026 au 28/02/2026", Da(12000000) + " DA", Da(4000000) + " DA", "Fournitures", "Virement");
    }

    [Fact]
    public void Report_in_landscape_over_several_pages()
    {
        // Row i shows Da(i × 1000), so the last row is Da(80000), and the total cell is 1000 × (1
        // + … + 80) = 3240000.
        var rows = Enumerable.Range(1, 80).Select(i => (IReadOnlyList<ReportCellDto>)[new($"Patient {i}"), new(Da(i * 1000), true)]).ToList();
        var model = new ReportDocumentDto("R-07", "Recettes par patient", "Février 2026", new DateOnly(2026, 2, 1), new DateOnly(2026, 2, 28),
            ["Praticien : tous"], ["Patient", "Montant"], rows, [new("Total"), new(Da(3240000), true)], Day, true);
        var pages = Check(c => ReportDocumentPdf.Compose(c, Payload(DocumentType.Report, true), model, Header, null), true, null,
            "Recettes par patient", "Filtres : Praticien : tous", "Patient 80", Da(80000), Da(3240000));
        AssertNumbered(pages);
    }
}
