/*
 * Drives the prescription feature end to end over HTTP against a server that every test in this
 * class shares, signing in as admin unless a test needs another account. The tests cover the
 * medication catalogue, the dose calculator, the allergy and interaction alert check, writing and
 * editing prescriptions, and prescription templates. Seeded ids in the constants tie the allergy
 * and anticoagulant cases to known patients and medications. Tests that create data either make a
 * fresh child patient or filter by their own ids, because records made by one test stay visible to
 * the others.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Enums;
using static SelvoMex.Tests.Server.Replies;

namespace SelvoMex.Tests.Server;

/// <summary>Prescriptions (M04): medications, dose calculator, alerts, prescriptions, templates.</summary>
public sealed class PrescriptionsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    // Seeded: Clamoxyl 250 mg/5 ml (amoxicilline, pénicillines), Brufen 400 mg (ibuprofène),
    // Solupred 20 mg (prednisolone); patient 1 is allergic to penicillin, patient 3 on Sintrom.
    private const int Clamoxyl250Syrup = 4, Brufen = 22, Solupred = 28, PenicillinAllergic = 1, OnAnticoagulant = 3;

    /// <summary>
    /// Builds a medication line with no free text and a five-day duration. Only the dosage varies,
    /// and it defaults to a non-blank value so that the line passes validation.
    /// </summary>
    private static PrescriptionLineRequest Line(int medicationId, string dosage = "1 cp x 3/j") => new(medicationId, null, dosage, 5);

    /// <summary>
    /// Each call signs in anew and creates a separate four-year-old patient. Its history therefore
    /// holds only this test's prescriptions. The practitioner is simply the first one the API
    /// lists.
    /// </summary>
    private async Task<(HttpClient Client, int PatientId, int PractitionerId)> ChildAsync(string firstName)
    {
        var client = await server.SignInAsync();
        // The random six-digit suffix makes it unlikely that two children created in the same run
        // share a phone number. The birth date comes from the fixture clock, so the age stays four
        // even if a test moves that clock.
        var patient = await Read<PatientDetailDto>(client.PostAsJsonAsync("/api/patients", new CreatePatientRequest("Enfant", firstName,
            "0555" + Random.Shared.Next(100000, 999999), Gender.Male, BirthDate: server.Clock.Today.AddYears(-4))));
        var practitioners = await client.GetFromJsonAsync<JsonElement>("/api/practitioners");
        return (client, patient.Id, practitioners[0].GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task Medication_catalogue_searches_creates_and_deactivates()
    {
        var client = await server.SignInAsync();
        // Each word of the query matches a different field, the commercial name and the INN, yet
        // the seeded syrup is still found, and it is flagged as having a dose rule.
        var found = await client.GetFromJsonAsync<List<MedicationDto>>("/api/medications?q=clam amox");
        Assert.Contains(found!, m => m.Id == Clamoxyl250Syrup && m.HasDoseCalculatorRule);

        var medication = await Read<MedicationDto>(client.PostAsJsonAsync("/api/medications", new CreateMedicationRequest("Zorbal", "zorbalamide", "Sirop", "10 mg/ml")));
        Assert.True(medication.IsCustom);
        // This differs from the first request only by letter case in the name and form and by the
        // INN. It is still refused as a duplicate.
        Assert.Contains("ERR-M04-04", await Said(client.PostAsJsonAsync("/api/medications", new CreateMedicationRequest("zorbal", "x", "sirop", "10 mg/ml"))));

        // The delete answers 204 but only deactivates the medication. The plain search no longer
        // finds it, while the catalogue with includeInactive still lists it as inactive.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/medications/{medication.Id}")).StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<List<MedicationDto>>("/api/medications?q=zorbal"))!);
        var catalog = await client.GetFromJsonAsync<PagedResult<MedicationDto>>("/api/medications/catalog?q=zorbal&includeInactive=true");
        Assert.False(Assert.Single(catalog!.Items).IsActive);

        var doctor = await server.SignInAsync("demo.benali", SelvoMex.Data.Seeding.DbSeeder.DemoPassword);
        // A non-admin demo account is refused with 403 when it tries to add a medication.
        Assert.StartsWith("403", await Said(doctor.PostAsJsonAsync("/api/medications", new CreateMedicationRequest("Autre", "autre", "Sirop", "1 mg"))));
    }

    [Fact]
    public async Task Dose_calculator_gives_a_child_dose_from_the_rule()
    {
        var client = await server.SignInAsync();
        var rules = await client.GetFromJsonAsync<List<DoseCalculatorRuleDto>>($"/api/medications/{Clamoxyl250Syrup}/dose-rules");
        Assert.All(rules!, r => Assert.Equal("amoxicilline", r.Inn));
        // The syrup has more than one rule, so the test picks the one by its concentration label:
        // 250 mg per 5 ml, that is 50 mg per ml.
        var rule = rules!.Single(r => r.ConcentrationLabel == "250 mg/5 ml");

        // 18 kg × 40–90 mg/kg/j ÷ 3 = 240–540 mg → 5–10,5 ml of 50 mg/ml, every 8 h.
        var dose = await Read<DoseCalculationDto>(client.PostAsJsonAsync("/api/dose-calculator/compute", new ComputeDoseRequest(rule.Id, "18", 7.5m)));
        // The selected 7.5 ml gives 7.5 × 50 = 375 mg per dose. Three doses a day give the 8-hour
        // interval.
        Assert.Equal((5m, 10.5m, 8, 375m), (dose.MlPerDoseMin, dose.MlPerDoseMax, dose.HoursBetweenDoses!.Value, dose.SelectedMgPerDose!.Value));
        Task<string> Refused(ComputeDoseRequest request) => Said(client.PostAsJsonAsync("/api/dose-calculator/compute", request));
        // A weight written with a comma decimal and one with a unit suffix are both refused with
        // the same error code.
        Assert.Contains("ERR-M04-05", await Refused(new(rule.Id, "2,5")));
        Assert.Contains("ERR-M04-05", await Refused(new(rule.Id, "18kg")));
        // 12 ml lies above the 10.5 ml upper bound and is refused, while 7.5 ml inside the range
        // was accepted.
        Assert.Contains("ERR-M04-06", await Refused(new(rule.Id, "18", 12m)));

        // This change stays in the shared server for the rest of the class. That is why it runs
        // after the compute checks, which depend on three doses a day.
        var updated = await Read<DoseCalculatorRuleDto>(client.PutAsJsonAsync($"/api/dose-calculator/rules/{rule.Id}",
            new UpdateDoseCalculatorRuleRequest(50m, 3m, 40m, 50m, 100m, 2, 3000m, "Deux prises")));
        Assert.Equal(2, updated.DosesPerDay);
        Assert.Equal("Deux prises", (await client.GetFromJsonAsync<List<DoseCalculatorRuleDto>>("/api/dose-calculator/rules"))!.Single(r => r.Id == rule.Id).Notes);
    }

    [Fact]
    public async Task Alert_check_blocks_an_allergy_and_warns_of_interactions()
    {
        var client = await server.SignInAsync();
        Task<PrescriptionAlertsDto> Check(int patientId, params int[] medications) => Read<PrescriptionAlertsDto>(client.PostAsJsonAsync(
            "/api/prescriptions/alerts", new CheckPrescriptionAlertsRequest(patientId, medications.Select(m => Line(m)).ToList())));

        // A penicillin-allergic patient given an amoxicillin syrup gets exactly one blocking
        // alert.
        Assert.Equal("ERR-M04-10", Assert.Single((await Check(PenicillinAllergic, Clamoxyl250Syrup)).Blocking).ErrorCode);
        var interactions = await Check(OnAnticoagulant, Brufen, Solupred);
        Assert.Empty(interactions.Blocking);
        // Interaction alerts are not blocking. The critical one comes first and points at the
        // patient's anticoagulant history. The second points at line index 1, the Solupred line.
        Assert.Equal([AlertSeverity.Critical, AlertSeverity.Warning], interactions.Warnings.Select(w => w.Severity!.Value));
        Assert.Equal((MedicalHistoryType.Anticoagulant, 1), (interactions.Warnings[0].TargetHistoryType!.Value, interactions.Warnings[1].TargetLineIndex!.Value));
        // An unknown medication id makes the whole alert check answer 404.
        Assert.StartsWith("404", await Said(client.PostAsJsonAsync("/api/prescriptions/alerts", new CheckPrescriptionAlertsRequest(OnAnticoagulant, [Line(999999)]))));
    }

    [Fact]
    public async Task Write_a_prescription_for_a_child_then_edit_and_find_it_in_the_history()
    {
        var (client, patientId, practitionerId) = await ChildAsync("Rayan");
        var saved = (await Read<PrescriptionSaveResultDto>(client.PostAsJsonAsync("/api/prescriptions", new CreatePrescriptionRequest(
            patientId, practitionerId, Language.Fr, [Line(Clamoxyl250Syrup, "7,5 ml x 3/j")], PatientWeightKg: 18m)))).Prescription;
        Assert.Matches($@"^ORD-{server.Clock.Today.Year}-\d{{4}}$", saved.Number);
        Assert.Equal(18m, saved.PatientWeightKg);

        // The update switches the language and replaces the single line with two. The second line
        // is free text with a null dosage.
        var edited = await client.PutAsJsonAsync($"/api/prescriptions/{saved.Id}", new UpdatePrescriptionRequest(
            practitionerId, Language.Ar, [Line(Clamoxyl250Syrup, "5 ml x 3/j"), new(null, "Bain de bouche", null, 7)], Notes: "Revoir J7"));
        Assert.Equal(HttpStatusCode.OK, edited.StatusCode);
        var read = await client.GetFromJsonAsync<PrescriptionDto>($"/api/prescriptions/{saved.Id}");
        // The null dosage of the free-text line reads back as an empty string.
        Assert.Equal(["5 ml x 3/j", ""], read!.Lines.Select(l => l.Dosage));
        Assert.Equal((Language.Ar, "Revoir J7"), (read.Language, read.Notes));

        var history = await client.GetFromJsonAsync<PagedResult<PrescriptionListItemDto>>($"/api/prescriptions?patientId={patientId}");
        var item = Assert.Single(history!.Items);
        // Because the patient is new, the history holds exactly this prescription. It has the two
        // lines from the edit and is not yet printed.
        Assert.Equal((saved.Id, 2, false), (item.Id, item.LineCount, item.IsPrinted));
        var found = await client.GetFromJsonAsync<PagedResult<PrescriptionListItemDto>>($"/api/prescriptions?q={saved.Number}");
        Assert.Equal(saved.Id, Assert.Single(found!.Items).Id);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/prescriptions/999999")).StatusCode);
    }

    [Fact]
    public async Task Writing_needs_valid_lines_confirms_allergies_and_locks_once_printed()
    {
        var (client, patientId, practitionerId) = await ChildAsync("Lina");
        Task<HttpResponseMessage> Create(int patient, List<PrescriptionLineRequest> lines, bool confirm = false) => client.PostAsJsonAsync(
            "/api/prescriptions", new CreatePrescriptionRequest(patient, practitionerId, Language.Fr, lines, ConfirmAllergy: confirm));

        // Validation order as exercised here: no lines, a blank free-text line, a medication line
        // with a blank dosage, and the same medication twice each give their own code. An unknown
        // patient gives 404.
        Assert.Contains("ERR-M04-02", await Said(Create(patientId, [])));
        Assert.Contains("ERR-M04-01", await Said(Create(patientId, [new(null, " ", null, null)])));
        Assert.Contains("ERR-M04-03", await Said(Create(patientId, [new(Brufen, null, " ", null)])));
        Assert.Contains("ERR-M04-04", await Said(Create(patientId, [Line(Brufen), Line(Brufen)])));
        Assert.StartsWith("404", await Said(Create(999999, [Line(Brufen)])));

        // Without ConfirmAllergy the allergy is a 409 conflict. The same allergic line with
        // confirm set is saved with 200.
        Assert.Matches("^409 .*ERR-M04-10", await Said(Create(PenicillinAllergic, [Line(Clamoxyl250Syrup)])));
        Assert.StartsWith("200", await Said(Create(PenicillinAllergic, [Line(Clamoxyl250Syrup), Line(Brufen)], confirm: true)));
        // An interaction does not stop saving. The prescription is stored and the result carries
        // one ERR-M04-08 warning.
        var warned = await Read<PrescriptionSaveResultDto>(Create(OnAnticoagulant, [Line(Brufen)]));
        Assert.Equal("ERR-M04-08", Assert.Single(warned.Warnings).ErrorCode);

        var id = warned.Prescription.Id;
        // Emitting the prescription as a document marks it printed. From then on an edit is
        // refused with 409 and the record stays printed.
        Assert.StartsWith("200", await Said(client.PostAsJsonAsync("/api/documents/emit", new { type = DocumentType.Prescription, sourceId = id, language = Language.Fr })));
        Assert.Matches("^409 .*ERR-M04-09", await Said(client.PutAsJsonAsync($"/api/prescriptions/{id}",
            new UpdatePrescriptionRequest(practitionerId, Language.Fr, [Line(Brufen, "1 cp/j")]))));
        Assert.True((await client.GetFromJsonAsync<PrescriptionDto>($"/api/prescriptions/{id}"))!.IsPrinted);
    }

    [Fact]
    public async Task Prescription_template_is_saved_applied_edited_and_retired()
    {
        var client = await server.SignInAsync();
        var save = new SavePrescriptionTemplateRequest("Post-extraction", [Line(Clamoxyl250Syrup), new(null, "Glace 24 h", null, 1)]);
        var template = await Read<PrescriptionTemplateDto>(client.PostAsJsonAsync("/api/prescription-templates", save));
        Assert.Equal(2, template.Lines.Count);
        // The template name is unique regardless of letter case.
        Assert.Contains("ERR-M04-07", await Said(client.PostAsJsonAsync("/api/prescription-templates", save with { Name = "post-EXTRACTION" })));

        // Applying a template to an allergic patient is not refused. It returns the template's
        // lines together with the alert check, here one blocking allergy.
        var applied = await Read<PrescriptionTemplateApplicationDto>(client.PostAsJsonAsync(
            $"/api/prescription-templates/{template.Id}/apply", new ApplyPrescriptionTemplateRequest(PenicillinAllergic)));
        Assert.Equal(2, applied.Lines.Count);
        Assert.Equal("ERR-M04-10", Assert.Single(applied.Alerts.Blocking).ErrorCode);

        Assert.StartsWith("200", await Said(client.PutAsJsonAsync($"/api/prescription-templates/{template.Id}", save with { Name = "Douleur", Lines = [Line(Brufen)] })));
        var listed = await client.GetFromJsonAsync<List<PrescriptionTemplateListItemDto>>("/api/prescription-templates");
        Assert.Contains(listed!, t => t.Id == template.Id && t.Name == "Douleur" && t.LineCount == 1);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/prescription-templates/{template.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/prescription-templates/{template.Id}")).StatusCode);
        // Saving a new template under the retired name, in different case, returns the same id.
        // The retired template is reused rather than a second one being created.
        Assert.Equal(template.Id, (await Read<PrescriptionTemplateDto>(client.PostAsJsonAsync("/api/prescription-templates", save with { Name = "douleur" }))).Id);
    }
}
