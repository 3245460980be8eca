/*
 * Integration tests drive the patient-file HTTP API through a signed-in HttpClient from the shared
 * ServerFixture, checking both successful payloads and the status and error code of refused
 * requests. Each test signs in and creates its own patient, then works one area: identity search
 * and update, duplicate detection, consultations, medical history, odontogram, lookups, treatment
 * plans and their sessions. The ClinicApi extensions at the end turn every request into a "status
 * body" string. Call asserts a 200 and deserializes what follows the status, while Send lets a
 * test match 204, 404, 409 or error codes in the raw text.
 */
using System.Net.Http.Json;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Server;

/// <summary>Patient file (M01): identity, chart, medical history, odontogram, lookups; treatment plans.</summary>
public sealed class PatientTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Dates come from the fixture clock, so the "tomorrow" cases below are one day past the
    /// fixture's today, not the machine's.
    /// </summary>
    private DateOnly Today => server.Clock.Today;

    /// <summary>
    /// Signs in, creates a "Kaci Lyes" patient with the given phone, and takes the first
    /// practitioner and first dental act from the lookups; both lists must be non-empty or the [0]
    /// index throws.
    /// </summary>
    private async Task<(HttpClient C, int Patient, int Practitioner, DentalActDto Act)> ArrangeAsync(string phone)
    {
        var c = await server.SignInAsync();
        var patient = await c.CreatePatientAsync("Kaci", "Lyes", phone);
        var practitioner = (await c.Call<List<PractitionerDto>>("GET", "/api/practitioners"))[0];
        return (c, patient.Id, practitioner.Id, (await c.Call<List<DentalActDto>>("GET", "/api/dental-acts"))[0]);
    }

    [Fact]
    public async Task Patient_record_is_created_found_updated_and_deleted()
    {
        var c = await server.SignInAsync();
        var p = await c.CreatePatientAsync("Bénard", "Zoe", "0540 11 22 33");
        Assert.StartsWith("P-", p.Barcode);
        // Search must ignore case and accents: "BENARD" has to find "Bénard" and "zoé" has to find
        // "Zoe"; the query is escaped because of the accented letter.
        foreach (var q in new[] { "BENARD", "zoé" })
        {
            var found = await c.Call<PagedResult<PatientListItemDto>>("GET", $"/api/patients?q={Uri.EscapeDataString(q)}");
            Assert.Contains(found.Items, i => i.Id == p.Id);
        }

        // The update resends the full identity, here with the phone written without spaces, and
        // adds the address that the summary read checks.
        await c.Call<PatientDetailDto>("PUT", $"/api/patients/{p.Id}", new UpdatePatientRequest("Bénard", "Zoe", "0540112234", Address: "Oran"));
        Assert.Equal("Oran", (await c.Call<PatientDetailDto>("GET", $"/api/patients/{p.Id}/summary")).Address);
        // Send rather than Call, because Call demands a 200 and delete answers 204; the later GET
        // then shows the record gone with a 404.
        Assert.StartsWith("204", await c.Send("DELETE", $"/api/patients/{p.Id}"));
        Assert.StartsWith("404", await c.Send("GET", $"/api/patients/{p.Id}"));
    }

    [Fact]
    public async Task Create_flags_a_duplicate_phone_or_name_until_confirmed()
    {
        var c = await server.SignInAsync();
        var p = await c.CreatePatientAsync("Saïdi", "Amel", "0540 99 88 77");
        // The lookaheads require a 409 whose body carries ERR-M01-13 and the existing patient's id
        // followed later by samePhone true, although the new name differs.
        Assert.Matches($"^409(?=.*ERR-M01-13)(?=.*\"id\":{p.Id},.*\"samePhone\":true)",
            await c.Send("POST", "/api/patients", new CreatePatientRequest("Autre", "Nom", "0540 99 88 77")));
        // Name matching ignores case and the diaeresis: "SAIDI amel" against "Saïdi Amel" with a
        // new phone still reports sameName.
        Assert.Matches("^409.*\"sameName\":true", await c.Send("POST", "/api/patients", new CreatePatientRequest("SAIDI", "amel", "0540000001")));
        // The same request with ConfirmDuplicate goes through with a 200.
        await c.Call<PatientDetailDto>("POST", "/api/patients", new CreatePatientRequest("SAIDI", "amel", "0540000001", ConfirmDuplicate: true));
    }

    [Fact]
    public async Task Create_refuses_an_invalid_identity()
    {
        var c = await server.SignInAsync();
        // A phone of "05-40-12" gives ERR-M01-04, a birth date of tomorrow ERR-M01-06.
        Assert.Contains("ERR-M01-04", await c.Send("POST", "/api/patients", new CreatePatientRequest("Ali", "Ali", "05-40-12")));
        Assert.Contains("ERR-M01-06", await c.Send("POST", "/api/patients", new CreatePatientRequest("Ali", "Ali", "0540123456", BirthDate: Today.AddDays(1))));
    }

    [Fact]
    public async Task Consultation_is_charted_and_corrected()
    {
        var (c, p, pr, act) = await ArrangeAsync("0540 22 33 44");
        // No fee is sent for the act on tooth 16, so the saved fee must equal the act's catalogue
        // price.
        var saved = await c.Call<ConsultationDto>("POST", $"/api/patients/{p}/consultations",
            new CreateConsultationRequest(Today, pr, "Douleur", Acts: [new(act.Id, 16)]));
        Assert.Equal(act.PriceCts, Assert.Single(saved.Acts).FeeCts);
        // The PUT replaces the reason, and Assert.Single shows the update did not add a second
        // consultation.
        await c.Call<ConsultationDto>("PUT", $"/api/consultations/{saved.Id}", new CreateConsultationRequest(Today, pr, "Contrôle"));
        Assert.Equal("Contrôle", Assert.Single(await c.Call<List<ConsultationDto>>("GET", $"/api/patients/{p}/consultations")).Reason);

        // Practitioner id 0 gives ERR-M01-09, a visit dated tomorrow ERR-M01-10.
        Assert.Contains("ERR-M01-09", await c.Send("POST", $"/api/patients/{p}/consultations", new CreateConsultationRequest(Today, 0)));
        Assert.Contains("ERR-M01-10", await c.Send("POST", $"/api/patients/{p}/consultations", new CreateConsultationRequest(Today.AddDays(1), pr)));
    }

    [Fact]
    public async Task Medical_history_entry_is_added_and_removed()
    {
        var (c, p, _, _) = await ArrangeAsync("0540 22 33 55");
        var allergy = await c.Call<MedicalHistoryDto>("POST", $"/api/patients/{p}/medical-histories",
            new CreateMedicalHistoryRequest(MedicalHistoryType.Allergy, "Pénicilline"));
        // The client sends only a type and label; the server marks an allergy as critical.
        Assert.True(allergy.IsCritical);
        Assert.Equal(allergy.Id, Assert.Single((await c.Call<PatientDetailDto>("GET", $"/api/patients/{p}")).MedicalHistories).Id);
        Assert.StartsWith("204", await c.Send("DELETE", $"/api/medical-histories/{allergy.Id}"));
        Assert.Empty(await c.Call<List<MedicalHistoryDto>>("GET", $"/api/patients/{p}/medical-histories"));
        // A whitespace-only label is refused with ERR-M01-14.
        Assert.Contains("ERR-M01-14", await c.Send("POST", $"/api/patients/{p}/medical-histories", new CreateMedicalHistoryRequest(MedicalHistoryType.Allergy, " ")));
    }

    [Fact]
    public async Task Odontogram_shows_the_last_state_of_a_tooth_and_keeps_its_history()
    {
        var (c, p, pr, act) = await ArrangeAsync("0540 22 33 66");
        // The first state is set without a consultation, the second is linked to this visit, whose
        // act supplies the tooth's last act label.
        var visit = await c.Call<ConsultationDto>("POST", $"/api/patients/{p}/consultations", new CreateConsultationRequest(Today, pr, Acts: [new(act.Id, 16)]));
        await c.Call<ToothStateDto>("PUT", $"/api/patients/{p}/teeth/16", new UpdateToothStateRequest(ToothState.Decayed));
        await c.Call<ToothStateDto>("PUT", $"/api/patients/{p}/teeth/16", new UpdateToothStateRequest(ToothState.Filled, visit.Id));

        var tooth = (await c.Call<OdontogramDto>("GET", $"/api/patients/{p}/odontogram")).Teeth.Single(t => t.FdiNumber == 16);
        Assert.Equal((ToothState.Filled, act.LabelFr), (tooth.State, tooth.LastActLabel));
        var history = await c.Call<List<ToothRecordDto>>("GET", $"/api/patients/{p}/teeth/16/history");
        // The history lists the newest state first and keeps the older Decayed entry.
        Assert.Equal([ToothState.Filled, ToothState.Decayed], history.Select(t => t.State));
        // In FDI numbering the second digit runs from 1 to 8, so 19 is refused with a plain 400.
        Assert.StartsWith("400", await c.Send("PUT", $"/api/patients/{p}/teeth/19", new UpdateToothStateRequest(ToothState.Decayed)));
    }

    [Fact]
    public async Task Patient_file_opens_on_the_doctor_workstations()
    {
        var (c, p, _, _) = await ArrangeAsync("0540 33 44 55");
        // Opening on the doctor workstations answers 202; an unknown patient gives 404.
        Assert.StartsWith("202", await c.Send("POST", $"/api/patients/{p}/open-on-doctor"));
        Assert.StartsWith("404", await c.Send("POST", "/api/patients/999999/open-on-doctor"));
    }

    [Fact]
    public async Task Lookups_list_acts_practitioners_and_wilayas()
    {
        var c = await server.SignInAsync();
        // The act search ignores accents: "detartrage" finds a label starting "Détartrage".
        Assert.Contains(await c.Call<List<DentalActDto>>("GET", "/api/dental-acts?q=detartrage"), a => a.LabelFr.StartsWith("Détartrage"));
        Assert.NotEmpty(await c.Call<List<PractitionerDto>>("GET", "/api/practitioners"));
        // The wilaya list is expected in code order, so index 15 is the sixteenth entry, code
        // "16".
        var alger = (await c.Call<List<WilayaDto>>("GET", "/api/wilayas"))[15];
        Assert.Equal(("16", "Alger"), (alger.Code, alger.NameFr));
    }

    [Fact]
    public async Task Treatment_plan_items_are_priced_changed_and_removed()
    {
        var (c, p, _, act) = await ArrangeAsync("0540 44 55 66");
        var plan = await c.Call<TreatmentPlanDto>("POST", $"/api/patients/{p}/treatment-plans", new CreateTreatmentPlanRequest("Soins"));
        var items = $"/api/treatment-plans/{plan.Id}/items";
        // This item sends no fee and so is priced at the act's price; the next one sets 100_00
        // cents, making the total price + 10000.
        await c.Call<TreatmentPlanDto>("POST", items, new CreateTreatmentPlanItemRequest(act.Id, 16));
        plan = await c.Call<TreatmentPlanDto>("POST", items, new CreateTreatmentPlanItemRequest(act.Id, 26, 100_00));
        Assert.Equal(act.PriceCts + 100_00, plan.TotalPlannedCts);
        // Items[1] is the second item; raising its fee to 250_00 makes the total price + 25000.
        plan = await c.Call<TreatmentPlanDto>("PUT", $"{items}/{plan.Items[1].Id}", new CreateTreatmentPlanItemRequest(act.Id, 26, 250_00));
        Assert.Equal(act.PriceCts + 250_00, plan.TotalPlannedCts);
        Assert.StartsWith("204", await c.Send("DELETE", $"{items}/{plan.Items[1].Id}"));
        Assert.Equal(1, (await c.Call<List<TreatmentPlanDto>>("GET", $"/api/patients/{p}/treatment-plans"))[0].ItemCount);

        // Tooth 19 gives ERR-M01-05 and a negative planned fee ERR-M01-11.
        Assert.Contains("ERR-M01-05", await c.Send("POST", items, new CreateTreatmentPlanItemRequest(act.Id, 19)));
        Assert.Contains("ERR-M01-11", await c.Send("POST", items, new CreateTreatmentPlanItemRequest(act.Id, PlannedFeeCts: -1)));
    }

    [Fact]
    public async Task Treatment_plan_is_changed_accepted_and_closed()
    {
        var (c, p, pr, act) = await ArrangeAsync("0540 44 55 77");
        var plan = await c.Call<TreatmentPlanDto>("POST", $"/api/patients/{p}/treatment-plans", new CreateTreatmentPlanRequest("Soins"));
        var url = $"/api/treatment-plans/{plan.Id}";
        plan = await c.Call<TreatmentPlanDto>("POST", $"{url}/items", new CreateTreatmentPlanItemRequest(act.Id, 16));
        // While the plan is still a draft its label can be changed.
        Assert.Equal("Revu", (await c.Call<TreatmentPlanDto>("PUT", url, new UpdateTreatmentPlanRequest("Revu"))).Label);
        // A plain PUT may not move the plan to Accepted; only the accept endpoint does, and it
        // records who gave consent.
        Assert.Contains("ERR-M01-12", await c.Send("PUT", url, new UpdateTreatmentPlanRequest("Revu", TreatmentPlanStatus.Accepted)));
        var accepted = await c.Call<TreatmentPlanDto>("POST", $"{url}/accept", new AcceptTreatmentPlanRequest(DateTime.UtcNow));
        Assert.Equal(TreatmentPlanStatus.Accepted, accepted.Status);
        Assert.NotNull(accepted.ConsentByUserName);
        // Once accepted, a second accept, a delete and a return to Draft are all refused with
        // ERR-M01-12.
        Assert.Contains("ERR-M01-12", await c.Send("POST", $"{url}/accept", new AcceptTreatmentPlanRequest(null)));
        Assert.Contains("ERR-M01-12", await c.Send("DELETE", url));
        Assert.Contains("ERR-M01-12", await c.Send("PUT", url, new UpdateTreatmentPlanRequest("Revu", TreatmentPlanStatus.Draft)));

        // Its act is performed in a consultation: the plan suggests its completion, then is closed.
        var visit = await c.Call<ConsultationDto>("POST", $"/api/patients/{p}/consultations", new CreateConsultationRequest(Today, pr, Acts: [new(act.Id, 16)]));
        // Linking the plan item to the act performed in the visit makes the plan suggest
        // completion; the status still has to be set to Completed by the next PUT.
        plan = await c.Call<TreatmentPlanDto>("PUT", $"{url}/items/{plan.Items[0].Id}", new CreateTreatmentPlanItemRequest(act.Id, 16, PerformedActId: visit.Acts[0].Id));
        Assert.True(plan.IsCompletionSuggested);
        plan = await c.Call<TreatmentPlanDto>("PUT", url, new UpdateTreatmentPlanRequest("Revu", TreatmentPlanStatus.Completed));
        Assert.Equal(TreatmentPlanStatus.Completed, plan.Status);
        // A completed plan accepts no new items.
        Assert.Contains("ERR-M01-12", await c.Send("POST", $"{url}/items", new CreateTreatmentPlanItemRequest(act.Id)));

        var other = await c.Call<TreatmentPlanDto>("POST", $"/api/patients/{p}/treatment-plans", new CreateTreatmentPlanRequest("Autre"));
        Assert.Equal(TreatmentPlanStatus.Abandoned, (await c.Call<TreatmentPlanDto>("POST", $"/api/treatment-plans/{other.Id}/abandon")).Status);
        var draft = await c.Call<TreatmentPlanDto>("POST", $"/api/patients/{p}/treatment-plans", new CreateTreatmentPlanRequest("Brouillon"));
        Assert.StartsWith("204", await c.Send("DELETE", $"/api/treatment-plans/{draft.Id}"));
        // Two plans remain, the completed one and the abandoned one, because the deleted draft is
        // gone.
        Assert.Equal(2, (await c.Call<List<TreatmentPlanDto>>("GET", $"/api/patients/{p}/treatment-plans")).Count);
    }

    [Fact]
    public async Task Treatment_sessions_are_numbered_done_with_their_items_and_release_them_when_removed()
    {
        var (c, p, pr, act) = await ArrangeAsync("0540 44 55 88");
        var plan = await c.Call<TreatmentPlanDto>("POST", $"/api/patients/{p}/treatment-plans", new CreateTreatmentPlanRequest("Séances"));
        var url = $"/api/treatment-plans/{plan.Id}";
        // Sessions sent without a label are numbered in order, "Séance 1" then "Séance 2".
        await c.Call<TreatmentPlanDto>("POST", $"{url}/sessions", new CreateTreatmentSessionRequest());
        plan = await c.Call<TreatmentPlanDto>("POST", $"{url}/sessions", new CreateTreatmentSessionRequest());
        Assert.Equal(["Séance 1", "Séance 2"], plan.Sessions.Select(s => s.Label));
        var session = plan.Sessions[1].Id;
        await c.Call<TreatmentPlanDto>("PUT", $"{url}/sessions/{session}", new CreateTreatmentSessionRequest(Label: "Pose"));
        plan = await c.Call<TreatmentPlanDto>("POST", $"{url}/items", new CreateTreatmentPlanItemRequest(act.Id, TreatmentSessionId: session));
        Assert.Equal(("Pose", 1, false), (plan.Sessions[1].Label, plan.Sessions[1].ItemCount, plan.Sessions[1].IsDone));
        var visit = await c.Call<ConsultationDto>("POST", $"/api/patients/{p}/consultations", new CreateConsultationRequest(Today, pr, Acts: [new(act.Id)]));
        // Linking the session's only item to a performed act marks that session done; the first
        // session, which has no items, stays not done.
        plan = await c.Call<TreatmentPlanDto>("PUT", $"{url}/items/{plan.Items[0].Id}", new CreateTreatmentPlanItemRequest(act.Id, TreatmentSessionId: session, PerformedActId: visit.Acts[0].Id));
        Assert.Equal((false, true), (plan.Sessions[0].IsDone, plan.Sessions[1].IsDone));

        Assert.StartsWith("204", await c.Send("DELETE", $"{url}/sessions/{session}"));
        plan = (await c.Call<List<TreatmentPlanDto>>("GET", $"/api/patients/{p}/treatment-plans"))[0];
        // Removing the session keeps its item but clears the item's session id.
        Assert.Equal((1, (int?)null), (plan.Sessions.Count, plan.Items[0].TreatmentSessionId));
    }
}

/// <summary>HTTP calls the area tests share: a call that must succeed, a call read as "status body".</summary>
internal static class ClinicApi
{
    /// <summary>
    /// Serialising with body.GetType() writes the request record's own properties rather than those
    /// of object; any status is returned, never thrown.
    /// </summary>
    public static async Task<string> Send(this HttpClient c, string method, string url, object? body = null)
    {
        var response = await c.SendAsync(new HttpRequestMessage(new HttpMethod(method), url)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType()),
        });
        // The result is "status body", e.g. "204 " for an empty reply, which the tests match with
        // StartsWith or Contains.
        return $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}";
    }

    public static async Task<T> Call<T>(this HttpClient c, string method, string url, object? body = null)
    {
        var text = await c.Send(method, url, body);
        // On failure the message shows the method, URL and the whole response text.
        Assert.True(text.StartsWith("200 "), $"{method} {url}: {text}");
        // text[4..] skips the three status digits and the space; the Web options read the
        // camelCase JSON.
        return JsonSerializer.Deserialize<T>(text[4..], JsonSerializerOptions.Web)!;
    }

    /// <summary>
    /// Duplicates are always confirmed, so tests that reuse a name or phone create their patient
    /// without a 409.
    /// </summary>
    public static Task<PatientDetailDto> CreatePatientAsync(this HttpClient c, string lastName, string firstName, string phone) =>
        c.Call<PatientDetailDto>("POST", "/api/patients", new CreatePatientRequest(lastName, firstName, phone, ConfirmDuplicate: true));
}
