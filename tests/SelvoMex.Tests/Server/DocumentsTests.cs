/*
 * Checks printable documents through the StorageServerFixture. DbAsync reads seeded sources from
 * the database or writes the ones that are not seeded. Preview and Emit post French-language
 * requests. Said, from Replies, turns a reply into text that begins with the status code and a
 * space, and Read parses a successful body. The tests cover previews of fifteen document kinds,
 * which must store nothing; emission numbering with duplicate reprints; output auditing; PDF
 * archiving and the per-patient list; and refusals by kind, source, parameters and role.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using static SelvoMex.Tests.Server.Replies;

namespace SelvoMex.Tests.Server;

/// <summary>Printable documents (M01): preview, emission, reprint, output, archived PDF, patient list.</summary>
public sealed class DocumentsTests(StorageServerFixture server) : IClassFixture<StorageServerFixture>
{
    /// <summary>Finds seeded sources (and writes the Fiscal area's ones) straight in the database.</summary>
    private async Task<T> DbAsync<T>(Func<SelvoMexDbContext, Task<T>> work)
    {
        // Each call opens its own scope, so the context is disposed as soon as the work finishes
        // and returned entities are no longer tracked.
        using var scope = server.App.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<SelvoMexDbContext>());
    }

    /// <summary>
    /// Picks the lowest-id consultation that has at least one performed act, so an invoice and a
    /// certificate have something to show.
    /// </summary>
    private Task<Consultation> SeededConsultationAsync() =>
        DbAsync(db => db.Consultations.Where(c => c.PerformedActs.Any()).OrderBy(c => c.Id).FirstAsync());

    private static Task<HttpResponseMessage> Preview(HttpClient client, DocumentType type, int sourceId, DocumentParametersDto? parameters = null) =>
        client.PostAsJsonAsync("/api/documents/preview", new DocumentPreviewRequest(type, sourceId, Language.Fr, parameters));

    private static Task<DocumentEmissionResultDto> Emit(HttpClient client, DocumentType type, int sourceId, DocumentParametersDto? parameters = null) =>
        Read<DocumentEmissionResultDto>(client.PostAsJsonAsync("/api/documents/emit", new DocumentEmissionRequest(type, sourceId, Language.Fr, parameters)));

    [Fact]
    public async Task Preview_returns_each_kinds_payload_marked_trial()
    {
        var admin = await server.SignInAsync();
        var consultation = await SeededConsultationAsync();
        // Collects the lowest seeded id for each source. Debtor is a patient id whose receivable
        // still has an outstanding balance, and Act belongs to the chosen consultation.
        var seeded = await DbAsync(async db => new
        {
            Appointment = await db.Appointments.MinAsync(a => a.Id),
            Payment = await db.Payments.MinAsync(p => p.Id),
            Debtor = await db.Receivables.Where(r => r.OutstandingBalance > 0).MinAsync(r => r.PatientId),
            WorkOrder = await db.WorkOrders.MinAsync(w => w.Id),
            Plan = await db.TreatmentPlans.MinAsync(p => p.Id),
            Act = await db.PerformedActs.Where(a => a.ConsultationId == consultation.Id).MinAsync(a => a.Id),
            FiscalProfile = await db.FiscalProfiles.MinAsync(f => f.Id),
        });
        // The fiscal sources are inserted directly: a G50 declaration, a payslip with its new
        // employee, and a 2025 CASNOS assessment. The CasnosSheet row below then uses the year
        // 2025 as its source, not an id.
        var (declaration, payslip) = await DbAsync(async db =>
        {
            var g50 = new Declaration { Type = DeclarationType.G50, PeriodKey = "2026-01", FiscalProfileId = seeded.FiscalProfile, TotalAmount = 1200m, Status = DeclarationStatus.Generated };
            var slip = new Payslip
            {
                Employee = new Employee { LastName = "Kaci", FirstName = "Amel", Position = "Assistante", HireDate = new(2024, 1, 1), PostSalary = 40000m },
                Year = 2026, Month = 1, GrossSalary = 40000m, CnasBase = 40000m, NetPay = 36400m, Status = PayslipStatus.Validated,
            };
            db.AddRange(g50, slip, new CasnosAssessment { Year = 2025, DeclaredIncome = 1_000_000m, RetainedBase = 1_000_000m, Rate = 15, AmountDue = 150_000m });
            await db.SaveChangesAsync();
            return (g50.Id, slip.Id);
        });
        var practitioner = (await admin.GetFromJsonAsync<JsonElement>("/api/practitioners"))[0].GetProperty("id").GetInt32();
        // The prescription, quote, invoice and stock take are created through the API, so each
        // preview has a real source id.
        var prescription = await Read<PrescriptionSaveResultDto>(admin.PostAsJsonAsync("/api/prescriptions", new CreatePrescriptionRequest(
            consultation.PatientId, practitioner, Language.Fr, [new(null, "Bain de bouche", null, 7)])));
        var quote = await Read<QuoteDocumentDto>(admin.PostAsync($"/api/billing/quotes/{seeded.Plan}", null));
        var invoice = await Read<InvoiceDocumentDto>(admin.PostAsJsonAsync("/api/billing/invoices", new { consultation.PatientId, performedActIds = new[] { seeded.Act } }));
        var stockTake = await Read<JsonElement>(admin.PostAsJsonAsync("/api/stock/takes", new { notes = "Inventaire" }));
        var today = server.Server.Clock.Today;
        // Sets the period from the first of the current month to today. On day 17, AddDays(1 - 17)
        // steps back 16 days to the 1st.
        var month = new DocumentParametersDto(From: today.AddDays(1 - today.Day), To: today);

        (DocumentType Type, int Source, string Body, DocumentParametersDto? Parameters)[] kinds =
        [
            (DocumentType.Prescription, prescription.Prescription.Id, "prescription", null),
            (DocumentType.AppointmentTicket, seeded.Appointment, "appointmentTicket", null),
            (DocumentType.MedicalCertificate, consultation.Id, "certificate", null),
            (DocumentType.CareSheet, consultation.PatientId, "careSheet", null),
            (DocumentType.PaymentTicket, seeded.Payment, "paymentTicket", null),
            (DocumentType.DebtorStatement, seeded.Debtor, "debtorStatement", null),
            (DocumentType.Quote, quote.QuoteId, "quote", null),
            (DocumentType.Invoice, invoice.InvoiceId, "invoice", null),
            (DocumentType.WorkOrder, seeded.WorkOrder, "workOrder", null),
            (DocumentType.StockTakeReport, stockTake.GetProperty("id").GetInt32(), "stockTakeReport", null),
            (DocumentType.StockPeriodReport, 0, "stockPeriodReport", month),
            (DocumentType.LedgerBook, 0, "ledgerBook", month),
            (DocumentType.G50Mirror, declaration, "g50Mirror", null),
            (DocumentType.Payslip, payslip, "payslip", null),
            (DocumentType.CasnosSheet, 2025, "casnosSheet", null),
        ];
        // The count is taken after the API calls above, so any document those calls stored is
        // already included. Previews must then leave the count unchanged.
        var issued = await DbAsync(db => db.PrintableDocuments.CountAsync());
        var failures = new List<string>();
        // Failures are gathered rather than asserted one at a time, so a single run reports every
        // kind that fails.
        foreach (var (type, source, body, parameters) in kinds)
        {
            var said = await Said(Preview(admin, type, source, parameters));
            // Only a reply starting with "200 " is parsed, from the fifth character on. Any other
            // reply leaves an undefined JsonElement, which fails the object check.
            var payload = said.StartsWith("200 ") ? JsonDocument.Parse(said[4..]).RootElement : default;
            // The payload must echo the requested type, hold its kind-specific body as an object
            // and be marked as a trial.
            if (payload.ValueKind != JsonValueKind.Object || payload.GetProperty("type").GetInt32() != (int)type
                || payload.GetProperty(body).ValueKind != JsonValueKind.Object || !payload.GetProperty("isTrial").GetBoolean())
                failures.Add($"{type}: {said}");
        }

        Assert.Empty(failures);
        Assert.Equal(issued, await DbAsync(db => db.PrintableDocuments.CountAsync()));
    }

    [Fact]
    public async Task Emit_numbers_a_document_once_then_reprints_it_as_a_duplicate()
    {
        var admin = await server.SignInAsync();
        var consultation = (await SeededConsultationAsync()).Id;
        var first = await Emit(admin, DocumentType.MedicalCertificate, consultation, new(new TimeOnly(9, 0), new TimeOnly(10, 0)));
        // The number must be CRT, the current year and 0001, so this must be the first certificate
        // this fixture emits in the year.
        Assert.Matches($"^CRT-{server.Server.Clock.Today.Year}-0001$", first.Number);
        Assert.Equal((false, false, true), (first.WasAlreadyEmitted, first.Payload.IsDuplicate, first.Payload.IsTrial));

        // The second emission uses different hours but returns the same document and number,
        // marked as a duplicate. It keeps the original 9:00 start, so the stored payload is reused
        // rather than rebuilt.
        var again = await Emit(admin, DocumentType.MedicalCertificate, consultation, new(new TimeOnly(14, 0), new TimeOnly(15, 0)));
        Assert.Equal((first.DocumentId, first.Number, true, true), (again.DocumentId, again.Number, again.WasAlreadyEmitted, again.Payload.IsDuplicate));
        Assert.Equal(new TimeOnly(9, 0), again.Payload.Certificate!.StartTime);

        // The reprint in Arabic keeps the number and the document id, is marked as a duplicate and
        // switches only the language.
        var reprint = await admin.GetFromJsonAsync<DocumentPayloadDto>($"/api/documents/{first.DocumentId}/reprint?language=Ar");
        Assert.Equal((first.Number, true, Language.Ar, first.DocumentId), (reprint!.Number, reprint.IsDuplicate, reprint.Language, reprint.DocumentId!.Value));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/documents/999999/reprint")).StatusCode);
    }

    [Fact]
    public async Task Record_output_of_an_issued_document()
    {
        var admin = await server.SignInAsync();
        // Emits a ticket for the newest payment, so the document id belongs to this test alone.
        var documentId = (await Emit(admin, DocumentType.PaymentTicket, await DbAsync(db => db.Payments.MaxAsync(p => p.Id)))).DocumentId;

        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/documents/{documentId}/output?kind=Export", null)).StatusCode);
        // SingleAsync requires exactly one audit row for this document, and its action must be
        // Export.
        Assert.Equal("Export", await DbAsync(db => db.AuditLogs.Where(a => a.EntityType == "PrintableDocument" && a.EntityId == documentId.ToString())
            .Select(a => a.Action).SingleAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/documents/999999/output?kind=Print", null)).StatusCode);
    }

    [Fact]
    public async Task Issued_document_is_archived_and_listed_for_its_patient()
    {
        var admin = await server.SignInAsync();
        var appointment = await DbAsync(db => db.Appointments.OrderByDescending(a => a.Id).FirstAsync());
        var documentId = (await Emit(admin, DocumentType.AppointmentTicket, appointment.Id)).DocumentId;
        // Right after emission no file is archived, so the file route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/documents/{documentId}/file")).StatusCode);

        // The bytes only carry PDF header and trailer markers, which is enough for a byte-for-byte
        // round trip through the "file" form field.
        var pdf = "%PDF-1.7\n% ticket\n%%EOF"u8.ToArray();
        using var form = new MultipartFormDataContent { { new ByteArrayContent(pdf), "file", "ticket.pdf" } };
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/documents/{documentId}/file", form)).StatusCode);
        var archived = await admin.GetAsync($"/api/documents/{documentId}/file");
        Assert.Equal("application/pdf", archived.Content.Headers.ContentType!.MediaType);
        Assert.Equal(pdf, await archived.Content.ReadAsByteArrayAsync());

        var listed = await admin.GetFromJsonAsync<PagedResult<PrintableDocumentRowDto>>($"/api/documents/patient/{appointment.PatientId}");
        var row = Assert.Single(listed!.Items, d => d.Id == documentId);
        Assert.Equal((DocumentType.AppointmentTicket, true), (row.Type, row.HasArchivedFile));
        // Repeating the types parameter filters the list to prescriptions and invoices, so the
        // appointment ticket must disappear.
        var filtered = await admin.GetFromJsonAsync<PagedResult<PrintableDocumentRowDto>>($"/api/documents/patient/{appointment.PatientId}?types=Prescription&types=Invoice");
        Assert.DoesNotContain(filtered!.Items, d => d.Id == documentId);
    }

    [Fact]
    public async Task Unknown_kinds_and_sources_are_refused_and_fiscal_kinds_need_the_admin()
    {
        var admin = await server.SignInAsync();
        var secretary = await server.SignInAsync("demo.secretaire", SelvoMex.Data.Seeding.DbSeeder.DemoPassword);
        var consultation = (await SeededConsultationAsync()).Id;
        // Previews as the admin, so the refusals below do not come from role checks.
        Task<string> Refused(DocumentType type, int source, DocumentParametersDto? parameters = null) => Said(Preview(admin, type, source, parameters));

        // A FeeSheet preview answers 404 even for a real consultation, and a care sheet for a
        // missing patient id does too.
        Assert.StartsWith("404", await Refused(DocumentType.FeeSheet, consultation));
        Assert.StartsWith("404", await Refused(DocumentType.CareSheet, 999999));
        // The secretary's ledger-book preview is refused with 403 and ERR-M16-07.
        Assert.Matches("^403 .*ERR-M16-07", await Said(Preview(secretary, DocumentType.LedgerBook, 0, new(From: new DateOnly(2026, 1, 1)))));
        // Inserts a G13 declaration. Emitting it as a BncAnnualRecap returns a G50Mirror payload
        // whose FormTitle is "G13".
        var annual = await DbAsync(async db =>
        {
            var g13 = new Declaration { Type = DeclarationType.G13, PeriodKey = "2025", FiscalProfileId = await db.FiscalProfiles.MinAsync(f => f.Id), Status = DeclarationStatus.Generated };
            db.Add(g13);
            await db.SaveChangesAsync();
            return g13.Id;
        });
        Assert.Equal("G13", (await Emit(admin, DocumentType.BncAnnualRecap, annual)).Payload.G50Mirror!.FormTitle);
        Assert.Matches("^403 .*ERR-M16-07", await Said(secretary.PostAsJsonAsync("/api/documents/emit", new DocumentEmissionRequest(DocumentType.BncAnnualRecap, annual, Language.Fr, null))));
        // A stock period report without parameters gives ERR-M05-02, and certificate hours that
        // end before they start give ERR-M05-03.
        Assert.Matches("^400 .*ERR-M05-02", await Refused(DocumentType.StockPeriodReport, 0));
        Assert.Matches("^400 .*ERR-M05-03", await Refused(DocumentType.MedicalCertificate, consultation, new(new TimeOnly(10, 0), new TimeOnly(9, 0))));
        // A new patient with no care and no debt gets ERR-M05-02 for both the care sheet and the
        // debtor statement.
        var patientWithoutCare = await server.NewPatientAsync(admin, "Document");
        Assert.Matches("^400 .*ERR-M05-02", await Refused(DocumentType.CareSheet, patientWithoutCare));
        Assert.Matches("^400 .*ERR-M05-02", await Refused(DocumentType.DebtorStatement, patientWithoutCare));

        // An unknown patient gets an empty page with a total of zero, not a 404.
        Assert.Equal(0, (await admin.GetFromJsonAsync<PagedResult<PrintableDocumentRowDto>>("/api/documents/patient/999999"))!.TotalCount);
    }
}
