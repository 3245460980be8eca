/*
 * Checks the admin settings over HTTP: cabinet identity and logo, numbering sequences, the
 * reminder default, one's own preferences, the dental act catalogue, and the medication file
 * import. Each test signs in as admin on the class's shared server. Refusals are checked by status
 * and error code, then usually by reading the value back to show that nothing changed. Uploads go
 * through UploadAsync as a one-file multipart form.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Prescriptions;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Server;

/// <summary>Cabinet settings, numbering, act and medication catalogues (M18), and one's own preferences.</summary>
public sealed class SettingsCatalogTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// These bytes are what the logo test uploads. It expects them to be accepted and served back
    /// identically as image/png.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    [Fact]
    public async Task Cabinet_identity_is_saved_and_read_back()
    {
        var admin = await server.SignInAsync();
        // The French name carries surrounding spaces, and the identity reads back trimmed. One
        // field is sent empty, yet the identity still counts as complete.
        var request = new SaveCabinetIdentityRequest(" Cabinet Dentaire Atlas ", "عيادة أطلس", "Dr A. Atlas", "د. أطلس",
            "12 rue Didouche, Alger", "12 شارع ديدوش، الجزائر", "0550 12 34 56", "", "contact@atlas.dz");
        (await admin.PutAsJsonAsync("/api/settings/cabinet", request)).EnsureSuccessStatusCode();

        var identity = await admin.GetFromJsonAsync<CabinetIdentityDto>("/api/settings/cabinet");
        Assert.Equal(("Cabinet Dentaire Atlas", "عيادة أطلس", "12 rue Didouche, Alger", "contact@atlas.dz", true),
            (identity!.NameFr, identity.NameAr, identity.AddressFr, identity.Email, identity.IsComplete));

        // A blank Arabic name is refused. The stored Arabic name is unchanged afterwards.
        await admin.PutAsJsonAsync("/api/settings/cabinet", request with { NameAr = " " }).RefusedAsync(HttpStatusCode.BadRequest, "ERR-M18-02");
        Assert.Equal("عيادة أطلس", (await admin.GetFromJsonAsync<CabinetIdentityDto>("/api/settings/cabinet"))!.NameAr);
    }

    [Fact]
    public async Task Cabinet_logo_is_uploaded_served_and_removed()
    {
        var admin = await server.SignInAsync();
        // Bytes that are not an image are refused with ERR-M18-03 before the real upload succeeds.
        await UploadAsync(admin, "/api/settings/cabinet/logo", "pas une image"u8.ToArray()).RefusedAsync(HttpStatusCode.BadRequest, "ERR-M18-03");
        await UploadAsync(admin, "/api/settings/cabinet/logo", Png).OkAsync<CabinetLogoDto>();
        var served = await admin.GetAsync("/api/settings/cabinet/logo");
        Assert.Equal("image/png", served.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Png, await served.Content.ReadAsByteArrayAsync());

        (await admin.DeleteAsync("/api/settings/cabinet/logo")).EnsureSuccessStatusCode();
        // Once the logo is deleted, fetching it answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/settings/cabinet/logo")).StatusCode);
    }

    [Fact]
    public async Task Numbering_sequences_show_the_number_a_prescription_took()
    {
        var admin = await server.SignInAsync();
        var year = server.Clock.Today.Year;
        // Reads the next free number of the ORD sequence for the fixture clock's year.
        async Task<int> NextOrd() =>
            (await admin.GetFromJsonAsync<List<SequenceDto>>("/api/settings/sequences"))!.Single(s => s.Code == "ORD" && s.Year == year).NextNumber;

        var next = await NextOrd();
        var patients = await admin.GetFromJsonAsync<JsonElement>("/api/patients");
        var patientId = patients.GetProperty("items")[0].GetProperty("id").GetInt32();
        var practitionerId = (await admin.GetFromJsonAsync<JsonElement>("/api/users/practitioners"))[0].GetProperty("id").GetInt32();
        // A single free-text line is enough to create a prescription here, so the test needs no
        // medication.
        var created = await admin.PostAsJsonAsync("/api/prescriptions", new CreatePrescriptionRequest(patientId, practitionerId, Language.Fr,
            [new PrescriptionLineRequest(FreeText: "Bain de bouche", Dosage: "3 fois par jour", DurationDays: 5)])).OkAsync<JsonElement>();
        // The number takes the sequence value padded to four digits: a next number of 7 gives
        // ORD-year-0007. The counter then moves on by exactly one.
        Assert.Equal($"ORD-{year}-{next:D4}", created.GetProperty("prescription").GetProperty("number").GetString());
        Assert.Equal(next + 1, await NextOrd());
    }

    [Fact]
    public async Task Reminder_settings_are_saved_within_their_range()
    {
        var admin = await server.SignInAsync();
        Assert.Equal(3, (await admin.PutAsJsonAsync("/api/settings/reminders", new SaveReminderSettingsRequest(3)).OkAsync<ReminderSettingsDto>()).DefaultLeadDays);
        // 366 is refused with the settings error ERR-M18-06, and the saved value stays 3.
        await admin.PutAsJsonAsync("/api/settings/reminders", new SaveReminderSettingsRequest(366)).RefusedAsync(HttpStatusCode.BadRequest, "ERR-M18-06");
        Assert.Equal(3, (await admin.GetFromJsonAsync<ReminderSettingsDto>("/api/settings/reminders"))!.DefaultLeadDays);
    }

    [Fact]
    public async Task Own_preferences_are_saved_and_read()
    {
        var admin = await server.SignInAsync();
        var saved = await admin.PutAsJsonAsync("/api/me/preferences", new SaveUserPreferencesRequest(Language.Ar, Theme.Dark)).OkAsync<UserPreferencesDto>();
        // Record equality checks both the language and the theme, in the save response and again
        // on the read.
        Assert.Equal(new UserPreferencesDto(Language.Ar, Theme.Dark), saved);
        Assert.Equal(new UserPreferencesDto(Language.Ar, Theme.Dark), await admin.GetFromJsonAsync<UserPreferencesDto>("/api/me/preferences"));
    }

    [Fact]
    public async Task Act_catalogue_suggests_a_code_then_adds_updates_and_deletes_an_act()
    {
        var admin = await server.SignInAsync();
        // The category goes into the query as its numeric value. The suggested code is the
        // category prefix followed by three digits.
        var code = await admin.GetFromJsonAsync<string>("/api/settings/acts/next-code?category=" + (int)ActCategory.PARO);
        Assert.Matches("^PARO-[0-9]{3}$", code);
        var request = new SaveDentalActRequest(code!, "Surfaçage radiculaire", "تسوية جذرية", ActCategory.PARO, 450_000, true);
        var act = await admin.PostAsJsonAsync("/api/settings/acts", request).OkAsync<DentalActListItemDto>();
        // A newly added act keeps the suggested code and the price in PriceCts, and is not yet
        // referenced by anything.
        Assert.Equal((code, 450_000L, false), (act.Code, act.PriceCts, act.IsReferenced));
        // Once the code is taken, the next suggestion for the same category is a different code.
        Assert.NotEqual(code, await admin.GetFromJsonAsync<string>("/api/settings/acts/next-code?category=" + (int)ActCategory.PARO));

        await admin.PutAsJsonAsync($"/api/settings/acts/{act.Id}", request with { PriceCts = 500_000 }).OkAsync<DentalActListItemDto>();
        // The search term has no cedilla, yet it finds "Surfaçage", and it is combined with a
        // category filter.
        var listed = await admin.GetFromJsonAsync<List<DentalActListItemDto>>("/api/settings/acts?search=surfacage&category=" + (int)ActCategory.PARO);
        Assert.Equal(500_000, Assert.Single(listed!, a => a.Id == act.Id).PriceCts);

        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/settings/acts/{act.Id}")).StatusCode);
        Assert.DoesNotContain(await admin.GetFromJsonAsync<List<DentalActListItemDto>>("/api/settings/acts"), a => a.Id == act.Id);
    }

    [Fact]
    public async Task Act_catalogue_refuses_a_taken_code_a_negative_price_and_deleting_an_act_in_use()
    {
        var admin = await server.SignInAsync();
        var acts = await admin.GetFromJsonAsync<List<DentalActListItemDto>>("/api/settings/acts");
        // This act is already referenced somewhere, which makes it the case for refusing a delete.
        var used = acts!.First(a => a.IsReferenced);
        Task<string> Refused(string code, SaveDentalActRequest request) =>
            admin.PostAsJsonAsync("/api/settings/acts", request).RefusedAsync(HttpStatusCode.BadRequest, code);

        // A code that differs from an existing one only by a leading space is still refused as
        // taken.
        await Refused("ERR-M18-04", new SaveDentalActRequest(" " + used.Code, "Doublon", "مكرر", used.Category, 1000, true));
        await Refused("ERR-M18-05", new SaveDentalActRequest("DC-990", "Négatif", "سالب", ActCategory.DC, -1, true));
        await admin.DeleteAsync($"/api/settings/acts/{used.Id}").RefusedAsync(HttpStatusCode.BadRequest, "ERR-M18-10");
    }

    [Fact]
    public async Task Medications_file_is_imported_into_the_prescription_catalogue()
    {
        var admin = await server.SignInAsync();
        var csv = "CommercialName;Inn;Form;Strength;Packaging\n"
            + "Amoxal;amoxicilline;Gélule;750 mg;Boîte de 12\n"
            + "Clamoxyl;amoxicilline;Gélule;500 mg;Boîte de 12\n"
            + ";sans nom;Gélule;1 mg;\n"
            + "Ligne courte;x\n";
        var result = await UploadAsync(admin, "/api/settings/medications/import", Encoding.UTF8.GetBytes(csv)).OkAsync<MedicationImportResultDto>();
        // This gives 1 added, 1 ignored and 2 failed, with the failed file lines listed as 4 and
        // 5.
        Assert.Equal((1, 1, 2), (result.Added, result.Ignored, result.Failed));
        Assert.Equal([4, 5], result.FailedLines);

        var found = await admin.GetFromJsonAsync<List<MedicationDto>>("/api/medications?q=amoxal");
        var seeded = await admin.GetFromJsonAsync<List<MedicationDto>>("/api/medications?q=clamoxyl");
        // Amoxal shares the INN amoxicilline with the seeded Clamoxyl and ends up in the same
        // allergy family.
        Assert.Equal(seeded![0].AllergyFamily, Assert.Single(found!).AllergyFamily);

        // A file holding a single column and no data rows is refused as a whole.
        await UploadAsync(admin, "/api/settings/medications/import", "Nom seul\n"u8.ToArray()).RefusedAsync(HttpStatusCode.BadRequest, "ERR-M18-09");
    }

    /// <summary>
    /// Sends the bytes as the form field "file", with a fixed file name.
    /// </summary>
    private static Task<HttpResponseMessage> UploadAsync(HttpClient client, string route, byte[] content) =>
        client.PostAsync(route, new MultipartFormDataContent { { new ByteArrayContent(content), "file", "fichier" } });
}
