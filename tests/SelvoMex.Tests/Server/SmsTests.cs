using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;
using SelvoMex.Server.Endpoints;

namespace SelvoMex.Tests.Server;

/// <summary>SMS (M13): the queue, its journal and templates, sent by the SMS worker through the gateway or modem stand-in.</summary>
public sealed class SmsTests(SmsServer sms) : IClassFixture<SmsServer>
{
    /// <summary>
    /// Queues a free-text French message with no patient or template and returns its journal row;
    /// any status other than 200 fails the calling test.
    /// </summary>
    private static async Task<SmsMessageRowDto> QueueAsync(HttpClient client, string phone, string body)
    {
        var response = await client.PostAsJsonAsync("/api/sms", new QueueSmsRequest(null, phone, null!, body, Language.Fr));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<SmsMessageRowDto>())!;
    }

    [Fact]
    public async Task Queue_a_message_the_worker_sends_it_through_the_gateway_and_the_journal_shows_it_sent()
    {
        // No route sets the provider, and the server is shared with this class's other tests, so
        // it is chosen here before queuing.
        await sms.SetAsync("Sms.Provider", "HttpGateway");
        var client = await sms.SignInAsync();

        // The spaces are stripped on queuing, so 0550123456 is stored. The gateway later receives
        // it with the leading 0 replaced by 213.
        var queued = await QueueAsync(client, "0550 12 34 56", "Votre rendez-vous est confirme.");
        Assert.Equal(SmsStatus.Queued, queued.Status);
        Assert.Equal("0550123456", queued.PhoneNumber);

        // Polls until the worker has taken the message out of Queued; when it ends Sent, SentAtUtc
        // is filled.
        var sent = await SmsServerBase.WaitForAsync(client, queued.Id, r => r.Status != SmsStatus.Queued);
        Assert.Equal(SmsStatus.Sent, sent.Status);
        Assert.NotNull(sent.SentAtUtc);
        // Matching on the text singles this message out among everything the gateway received from
        // other tests; the sender is the Sms:GatewaySenderId the fixture set.
        var taken = Assert.Single(sms.Gateway.Messages, m => m.Text == "Votre rendez-vous est confirme.");
        Assert.Equal(("213550123456", "CABINET"), (taken.To, taken.Sender));
    }

    [Fact]
    public async Task Provider_status_gives_the_gateway_balance_or_the_modem_without_one()
    {
        var client = await sms.SignInAsync();
        await sms.SetAsync("Sms.Provider", "HttpGateway");
        // Waits up to 50 × 200 ms for the queue to empty, so the balance read below does not
        // change under a send still in progress.
        for (var pass = 0; pass < 50 && (await client.GetFromJsonAsync<SmsJournalDto>("/api/sms"))!.QueuedCount > 0; pass++)
        {
            await Task.Delay(200); // the worker sends what other tests left queued
        }

        var gateway = await client.GetFromJsonAsync<SmsProviderStatusDto>("/api/sms/balance");
        Assert.Equal(new SmsProviderStatusDto(true, "HttpGateway", sms.Gateway.Balance, null), gateway);

        // Switching to the modem keeps the status available but without a balance.
        await sms.SetAsync("Sms.Provider", "GsmModem");
        var modem = await client.GetFromJsonAsync<SmsProviderStatusDto>("/api/sms/balance");
        Assert.Equal(new SmsProviderStatusDto(true, "GsmModem", null, null), modem);
    }

    [Fact]
    public async Task With_the_modem_chosen_a_long_message_reaches_the_modem_as_pdus_that_decode_to_the_text()
    {
        await sms.SetAsync("Sms.Provider", "GsmModem");
        var client = await sms.SignInAsync();
        // The accented letters and Arabic words lie outside the GSM 7-bit alphabet, so under the
        // SMS standard the text needs UCS-2. At about 90 characters it exceeds one 70-character
        // segment but fits two concatenated ones of 67.
        const string text = "Votre prothèse est prête au cabinet. تركيبتك جاهزة في العيادة. Merci de passer la récupérer.";

        var queued = await QueueAsync(client, "0661 23 45 67", text);
        var sent = await SmsServerBase.WaitForAsync(client, queued.Id, r => r.Status != SmsStatus.Queued);

        Assert.Equal((SmsStatus.Sent, null), (sent.Status, sent.FailureReason));
        // The modem gets the number in international form: 0661 23 45 67 becomes +213661234567.
        var received = Assert.Single(sms.Modem.Messages, m => m.Number == "+213661234567");
        Assert.Equal(text, received.Text);
        Assert.Equal(2, received.Pdus.Count);
    }

    [Fact]
    public async Task Queue_debt_reminders_queues_one_reminder_per_debtor_with_the_balance_due()
    {
        // Any patient with a phone and a positive outstanding balance serves; the balance is kept
        // to check the amount written into the reminder.
        var debtor = await sms.DbAsync(db => db.Patients.Where(p => p.Receivable!.OutstandingBalance > 0 && p.Phone != "")
            .Select(p => new { p.Id, p.Receivable!.OutstandingBalance }).FirstAsync());
        var client = await sms.SignInAsync();

        // 999_999 matches no patient, yet the reply still holds one outcome per id instead of
        // failing as a whole.
        var response = await client.PostAsJsonAsync("/api/sms/debt-reminders", new QueueDebtRemindersRequest([debtor.Id, 999_999]));
        var outcomes = (await response.Content.ReadFromJsonAsync<List<QueueDebtReminderOutcome>>())!;

        Assert.Equal(2, outcomes.Count);
        // Only the real debtor's outcome is queued, built from DEBT_REMINDER and linked to the
        // Receivable.
        var queued = Assert.Single(outcomes, o => o.IsQueued).Message!;
        Assert.Equal((debtor.Id, "DEBT_REMINDER", "Receivable", SmsStatus.Queued), (queued.PatientId!.Value, queued.TemplateCode, queued.LinkedEntityType, queued.Status));
        // Compared in cents, so a balance of 1234.50 becomes 123450 before formatting. Either the
        // French or the Arabic rendering is accepted because the test does not fix the reminder's
        // language.
        var cts = (long)(debtor.OutstandingBalance * 100);
        Assert.True(queued.Body.Contains(SmsRules.FormatBalance(cts, Language.Fr)) || queued.Body.Contains(SmsRules.FormatBalance(cts, Language.Ar)), queued.Body);
    }

    [Fact]
    public async Task Templates_are_saved_listed_and_compose_the_messages_queued_from_them()
    {
        var client = await sms.SignInAsync();
        // A lowercase code, with French and Arabic bodies that both use {PatientName} and
        // {ClinicName}.
        var template = new SaveSmsTemplateRequest(null, "rdv_annule", "RDV annule", "{PatientName}, votre RDV est annule. {ClinicName}", "{PatientName}، تم إلغاء موعدكم. {ClinicName}", true);

        var saved = await (await client.PostAsJsonAsync("/api/sms-templates", template)).Content.ReadFromJsonAsync<SmsTemplateDto>();
        // The code comes back upper-cased and the template is marked not seeded. The short French
        // body counts as one segment.
        Assert.Equal(("RDV_ANNULE", false, 1), (saved!.Code, saved.IsSeeded, saved.SegmentCountFr));
        var listed = await client.GetFromJsonAsync<List<SmsTemplateDto>>("/api/sms-templates");
        Assert.Contains(listed!, t => t.Code == "RDV_ANNULE");
        // Seeded templates such as APPT_REMINDER are listed alongside saved ones.
        Assert.Contains(listed!, t => t.Code == "APPT_REMINDER" && t.IsSeeded);

        // Saving the same code twice is a conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/sms-templates", template)).StatusCode);
        // A body naming a placeholder outside the known set, {Prenom}, is refused with ERR-M13-04.
        var unknown = await client.PostAsJsonAsync("/api/sms-templates", template with { Code = "AUTRE", BodyFr = "Bonjour {Prenom}" });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("ERR-M13-04", await unknown.Content.ReadAsStringAsync());

        var patient = await sms.DbAsync(db => db.Patients.Where(p => p.Phone != "").Select(p => new { p.Id, p.LastName }).FirstAsync());
        // Queues by patient and template with no phone or body: the number comes from the patient
        // and the text from the French body.
        var response = await client.PostAsJsonAsync("/api/sms", new QueueSmsRequest(patient.Id, null!, "RDV_ANNULE", null!, Language.Fr));
        var message = (await response.Content.ReadFromJsonAsync<SmsMessageRowDto>())!;
        // {PatientName} expands to a text that starts with the last name, and no placeholder brace
        // is left behind.
        Assert.StartsWith(patient.LastName + " ", message.Body);
        Assert.DoesNotContain("{", message.Body);
        Assert.Equal("RDV_ANNULE", message.TemplateCode);
    }

    [Fact]
    public async Task Queue_refuses_a_bad_number_an_empty_text_an_overlong_text_and_an_unknown_template()
    {
        var client = await sms.SignInAsync();
        // Posts the request, asserts the expected status and returns the body so its error code
        // can be checked.
        async Task<string> RefusalAsync(QueueSmsRequest request, HttpStatusCode expected)
        {
            var response = await client.PostAsJsonAsync("/api/sms", request);
            Assert.Equal(expected, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        // A number starting 02 is refused with ERR-M13-01, unlike the 05, 06 and 07 numbers
        // accepted elsewhere here.
        Assert.Contains("ERR-M13-01", await RefusalAsync(new(null, "021 63 45 78", null!, "Bonjour", null), HttpStatusCode.BadRequest));
        // Whitespace-only text counts as empty (ERR-M13-05).
        Assert.Contains("ERR-M13-05", await RefusalAsync(new(null, "0550123456", null!, "  ", null), HttpStatusCode.BadRequest));
        // An Arabic letter repeated 202 times is refused as too long (ERR-M13-03).
        Assert.Contains("ERR-M13-03", await RefusalAsync(new(null, "0550123456", null!, new string('ب', 202), null), HttpStatusCode.BadRequest));
        // An unknown template code is a 404, not a 400.
        await RefusalAsync(new(null, "0550123456", "INCONNU", null!, null), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task The_secretary_may_queue_messages_and_the_doctor_only_read_the_journal()
    {
        // Both demo accounts sign in from a doctor's workstation, so the difference below comes
        // from the account.
        var secretary = await sms.SignInAsync("demo.secretaire", "demo1234");
        await QueueAsync(secretary, "0770 11 22 33", "Votre ordonnance est prete.");

        var doctor = await sms.SignInAsync("demo.benali", "demo1234");
        // The doctor may read the journal, but queuing is forbidden.
        Assert.Equal(HttpStatusCode.OK, (await doctor.GetAsync("/api/sms")).StatusCode);
        var refused = await doctor.PostAsJsonAsync("/api/sms", new QueueSmsRequest(null, "0770112233", null!, "Bonjour", null));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }
}

/// <summary>SMS (M13) when the gateway refuses: attempts, failure, and retry.</summary>
public sealed class SmsFailureTests(CreditlessSmsServer sms) : IClassFixture<CreditlessSmsServer>
{
    [Fact]
    public async Task Retry_a_failed_sms_queues_it_again_after_the_gateway_refused_it_three_times()
    {
        await sms.SetAsync("Sms.Provider", "HttpGateway");
        var client = await sms.SignInAsync();
        var queued = (await (await client.PostAsJsonAsync("/api/sms", new QueueSmsRequest(null, "0550123456", null!, "Bonjour", null)))
            .Content.ReadFromJsonAsync<SmsMessageRowDto>())!;

        var failed = await SmsServerBase.WaitForAsync(client, queued.Id, r => r.Status != SmsStatus.Queued);
        // The message stays Queued across refusals and turns Failed with three attempts counted;
        // nothing reaches the gateway's received list.
        Assert.Equal((SmsStatus.Failed, 3), (failed.Status, failed.RetryCount));
        Assert.Contains("402", failed.FailureReason);
        Assert.Empty(sms.Gateway.Messages);

        // Retry puts the failed message back in Queued, with its attempt count and reason cleared.
        var retried = await client.PostAsync($"/api/sms/{queued.Id}/retry", null);
        var row = (await retried.Content.ReadFromJsonAsync<SmsMessageRowDto>())!;
        Assert.Equal((SmsStatus.Queued, 0, null), (row.Status, row.RetryCount, row.FailureReason));

        // A second retry is a conflict because the message is no longer Failed, and an unknown id
        // is a 404.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync($"/api/sms/{queued.Id}/retry", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/sms/999999/retry", null)).StatusCode);
    }
}
