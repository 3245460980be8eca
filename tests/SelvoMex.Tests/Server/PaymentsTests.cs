using System.Net.Http.Json;
using System.Text.Json;
using SelvoMex.Domain.Contracts.Billing;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Server;

/// <summary>Payments and receivables, billing (M06), the revenue journal and the cash desk (M07).</summary>
public sealed class PaymentsTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private string Day => $"{server.Clock.Today:yyyy-MM-dd}";

    [Fact]
    public async Task Record_a_payment_moves_the_balance_and_the_schedule()
    {
        var client = await server.SignInAsync();
        var patientId = await BilledPatientAsync(client, 1_000_000);
        var today = server.Clock.Today;
        var schedule = await client.PostOk<PaymentScheduleDto>("/api/payments/schedules",
            new CreateScheduleRequest(patientId, [new(today.AddDays(7), 600_000), new(today.AddDays(37), 400_000)]));

        var paid = await PayAsync(client, patientId, 600_000);
        Assert.Equal((ReceivableStatus.Partial, 400_000L, schedule.Installments[0].Id), (paid.Status, paid.OutstandingBalanceCts, paid.SettledInstallmentId));

        var receivable = await client.GetOk<PatientReceivableDto>($"/api/payments/patient/{patientId}");
        Assert.Equal((1_000_000L, 600_000L, 400_000L), (receivable.Summary.TotalBilledCts, receivable.Summary.TotalPaidCts, receivable.Summary.OutstandingBalanceCts));
        Assert.Equal([InstallmentState.Paid, InstallmentState.Upcoming], receivable.Schedule!.Installments.Select(i => i.State));
        Assert.Equal(schedule.Installments[1].Id, receivable.ProposedInstallment!.Id);

        var settled = await PayAsync(client, patientId, 400_000);
        Assert.Equal((ReceivableStatus.Paid, 0L, schedule.Id), (settled.Status, settled.OutstandingBalanceCts, settled.ClosedScheduleId));
    }

    [Fact]
    public async Task Payment_must_be_positive_within_the_balance_and_is_reversed_once()
    {
        var client = await server.SignInAsync();
        var patientId = await BilledPatientAsync(client, 500_000);
        await client.PostAsJsonAsync("/api/payments", new RecordPaymentRequest(patientId, [new(0, PaymentMethod.Cash)])).Refused(400, "ERR-M06-01");
        await client.PostAsJsonAsync("/api/payments", new RecordPaymentRequest(patientId, [new(500_001, PaymentMethod.Cash)])).Refused(400, "ERR-M06-02");

        var paymentId = (await PayAsync(client, patientId, 200_000)).PaymentIds[0];
        var reversed = await client.PostOk<RecordPaymentResultDto>($"/api/payments/{paymentId}/reverse");
        Assert.Equal((ReceivableStatus.Unpaid, 500_000L), (reversed.Status, reversed.OutstandingBalanceCts));
        await client.PostAsync($"/api/payments/{paymentId}/reverse", null).Refused(409, "ERR-M06-09");
    }

    [Fact]
    public async Task Invoice_is_issued_from_the_performed_acts_once()
    {
        var client = await server.SignInAsync();
        var patientId = await BilledPatientAsync(client, 250_000, 150_050);
        var billable = $"/api/billing/patient/{patientId}/billable-acts";
        var acts = await client.GetOk<List<BillableActRowDto>>(billable);
        Assert.Equal([250_000L, 150_050L], acts.Select(a => a.FeeCts));

        var request = new CreateInvoiceRequest(patientId, [.. acts.Select(a => a.PerformedActId)]);
        var invoice = await client.PostOk<InvoiceDocumentDto>("/api/billing/invoices", request);
        Assert.Equal((2, 400_050L), (invoice.Lines.Count, invoice.TotalCts));
        Assert.Empty(await client.GetOk<List<BillableActRowDto>>(billable));
        await client.PostAsJsonAsync("/api/billing/invoices", request).Refused(409, "ERR-M05-08");
    }

    [Fact]
    public async Task Day_revenues_show_the_payment_and_the_manual_entry()
    {
        var client = await server.SignInAsync();
        var paymentId = (await PayAsync(client, await BilledPatientAsync(client, 300_000), 300_000)).PaymentIds[0];
        await client.PostAsJsonAsync("/api/revenues/entries", new AddManualEntryRequest("Rien", 0, PaymentMethod.Cash, null)).Refused(400, "ERR-M07-03");
        var manual = await client.PostOk<RevenueEntryDto>("/api/revenues/entries", new AddManualEntryRequest("Vente de brosses", 150_050, PaymentMethod.Cash, null));

        var day = await client.GetOk<RevenueDayDto>($"/api/revenues/day/{Day}");
        Assert.Contains(day.Entries, e => e.PaymentId == paymentId && e.AmountCts == 300_000);
        Assert.Contains(day.Entries, e => e.Id == manual.Id && e.PaymentId == null && e.AmountCts == 150_050);
        Assert.Equal(day.Entries.Sum(e => e.AmountCts), day.TotalCts);
        var month = await client.GetOk<RevenueMonthDto>($"/api/revenues/month/{day.Date.Year}/{day.Date.Month}");
        Assert.Equal(day.TotalCts, month.Days.Single(d => d.Date == day.Date).TotalCts);
    }

    [Fact]
    public async Task Cash_is_closed_then_the_closure_reversed()
    {
        var client = await server.SignInAsync();
        await PayAsync(client, await BilledPatientAsync(client, 200_000), 200_000);
        var entry = new AddManualEntryRequest("Vente au comptoir", 45_050, PaymentMethod.Cash, null);
        await client.PostOk<RevenueEntryDto>("/api/revenues/entries", entry);

        var preview = await client.GetOk<ClosurePreviewDto>($"/api/revenues/closures/preview/{Day}");
        Assert.Equal((false, 0L, preview.PaymentsTotalCts), (preview.AlreadyClosed, preview.VarianceCts, preview.LinkedRevenueTotalCts));
        var closure = await client.PostOk<CloseCashResultDto>("/api/revenues/closures", new CloseCashRequest(server.Clock.Today, "Fin de journée"));
        Assert.Equal((preview.TotalCts, preview.LineCount), (closure.TotalAmountCts, closure.LineCount));
        Assert.Equal(closure.CashClosureId, (await client.GetOk<RevenueDayDto>($"/api/revenues/day/{Day}")).Closure!.Id);
        await client.PostAsJsonAsync("/api/revenues/entries", entry).Refused(409, "ERR-M07-04");
        await client.PostAsJsonAsync("/api/revenues/closures", new CloseCashRequest(server.Clock.Today, null)).Refused(409, "ERR-M07-02");

        Assert.True((await client.PostAsync($"/api/revenues/closures/{closure.CashClosureId}/reverse", null)).IsSuccessStatusCode);
        await client.PostAsync($"/api/revenues/closures/{closure.CashClosureId}/reverse", null).Refused(409, "ERR-M07-09");
        var reopened = await client.GetOk<RevenueDayDto>($"/api/revenues/day/{Day}");
        Assert.True(reopened.Closure is null && reopened.Entries.All(e => !e.IsLocked));
        await client.PostOk<RevenueEntryDto>("/api/revenues/entries", entry);
    }

    /// <summary>A new patient whose consultation today bills one act per fee.</summary>
    private async Task<int> BilledPatientAsync(HttpClient client, params long[] feesCts)
    {
        var patientId = (await client.PostOk<JsonElement>("/api/patients", new CreatePatientRequest("Paiement", "Test", "0550123456", ConfirmDuplicate: true))).GetProperty("id").GetInt32();
        var practitionerId = (await client.GetOk<JsonElement>("/api/practitioners"))[0].GetProperty("id").GetInt32();
        var actId = (await client.GetOk<JsonElement>("/api/dental-acts"))[0].GetProperty("id").GetInt32();
        await client.PostOk<JsonElement>($"/api/patients/{patientId}/consultations", new CreateConsultationRequest(server.Clock.Today, practitionerId,
            Acts: [.. feesCts.Select(fee => new CreatePerformedActRequest(actId, FeeCts: fee))]));
        return patientId;
    }

    private static Task<RecordPaymentResultDto> PayAsync(HttpClient client, int patientId, long amountCts)
        => client.PostOk<RecordPaymentResultDto>("/api/payments", new RecordPaymentRequest(patientId, [new(amountCts, PaymentMethod.Cash)]));
}
