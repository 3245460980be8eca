/*
 * Exercises the expense routes over HTTP on a shared ServerFixture, signing in at the start of
 * each test. Amounts travel as integer cents, and dates follow the fixture clock. The tests cover
 * the journal with a supplier, an attachment and monthly totals; editing, reversal and deletion;
 * the fiscal lock on a closed month; and recurring templates. For recurring templates, the
 * background worker's private sweep is invoked by reflection to create reminders, and each
 * reminder is then confirmed into an expense. Expenses from earlier tests stay in the shared
 * fixture, so totals are checked against the returned rows rather than against fixed sums.
 */
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Server.Workers;

namespace SelvoMex.Tests.Server;

/// <summary>Expenses (M08): the journal, suppliers, attachments, the fiscal lock and recurring expenses.</summary>
public sealed class ExpensesTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Taken from the fixture clock so dates agree with the server's idea of today.
    /// </summary>
    private DateOnly Today => server.Clock.Today;

    [Fact]
    public async Task Expense_with_supplier_category_and_file_is_listed_and_totalled_for_the_month()
    {
        var client = await server.SignInAsync();
        var supplier = await client.PostOk<SupplierDto>("/api/expenses/suppliers", new SaveSupplierRequest("Dépôt dentaire Test", "0550987654", null, null));
        // 4_500_050 cents is 45,000.50 in currency units, and the response is expected to suggest
        // a fixed asset for this expense.
        var saved = await client.PostOk<SaveExpenseResultDto>("/api/expenses",
            new SaveExpenseRequest(Today, "Loyer du cabinet", "QUIT-12", 4_500_050, 0, await CategoryAsync(client, "Loyer"), supplier.Id, true));
        Assert.True(saved.FixedAssetSuggested);

        // The u8 literal yields UTF-8 bytes beginning with a PDF header, and the download must
        // return exactly these bytes.
        var pdf = "%PDF-1.4 quittance"u8.ToArray();
        // The part name "file" is the form field the upload route reads.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(pdf), "file", "quittance.pdf" } };
        var attachment = await client.PostOk<ExpenseAttachmentDto>($"/api/expenses/{saved.Detail.Row.Id}/attachments", form);
        Assert.Equal(pdf, await client.GetByteArrayAsync($"/api/expenses/attachments/{attachment.Id}"));

        // The first of the month is Today.AddDays(1 - Today.Day), and adding a month then taking
        // away a day gives the last day. On the 17th, this subtracts 16 days to reach the 1st,
        // then lands on the month's last day.
        var range = $"fromDate={Today.AddDays(1 - Today.Day):yyyy-MM-dd}&toDate={Today.AddDays(1 - Today.Day).AddMonths(1).AddDays(-1):yyyy-MM-dd}";
        var journal = await client.GetOk<ExpenseJournalDto>($"/api/expenses?{range}");
        var row = journal.Rows.Single(r => r.Id == saved.Detail.Row.Id);
        Assert.Equal((4_500_050L, "Dépôt dentaire Test", 1), (row.AmountTtcCts, row.SupplierName, row.AttachmentCount));
        // Totals are compared with sums over the returned rows, because other tests sharing the
        // fixture add expenses in the same month.
        Assert.Equal((journal.Rows.Sum(r => r.AmountTtcCts), journal.Rows.Count), (journal.TotalTtcCts, journal.ByCategory.Sum(c => c.LineCount)));
        Assert.Equal(4_500_050L, journal.BySupplier.Single(s => s.Id == supplier.Id).AmountCts);
        Assert.Equal(4_500_050L, await client.GetOk<long>($"/api/expenses/suppliers/{supplier.Id}/total?{range}"));
    }

    [Fact]
    public async Task Expense_is_edited_then_cancelled_by_reversal_or_deletion()
    {
        var client = await server.SignInAsync();
        var category = await CategoryAsync(client, "Autre");
        SaveExpenseRequest Expense(string label, long amountCts) => new(Today, label, null, amountCts, 0, category, null, true);
        // A zero amount is refused with 400.
        await client.PostAsJsonAsync("/api/expenses", Expense("Rien", 0)).Refused(400, "ERR-M08-01");
        var id = (await client.PostOk<SaveExpenseResultDto>("/api/expenses", Expense("Fournitures", 120_000))).Detail.Row.Id;

        var edited = await client.PutOk<SaveExpenseResultDto>($"/api/expenses/{id}", Expense("Fournitures de bureau", 150_000));
        Assert.Equal((150_000L, "Fournitures de bureau"), (edited.Detail.Row.AmountTtcCts, edited.Detail.Row.Label));
        // Reversal adds a negative entry dated today, and after that the original can no longer be
        // edited, which the server answers with 403.
        var reversal = await client.PostOk<ExpenseDetailDto>($"/api/expenses/{id}/reverse");
        Assert.Equal((-150_000L, true, Today), (reversal.Row.AmountTtcCts, reversal.Row.IsReversal, reversal.Row.EntryDate));
        await client.PutAsJsonAsync($"/api/expenses/{id}", Expense("Encore", 1_000)).Refused(403, "ERR-M08-11");

        var other = (await client.PostOk<SaveExpenseResultDto>("/api/expenses", Expense("Erreur de saisie", 9_900))).Detail.Row.Id;
        // Deletion removes the expense outright, so fetching it afterwards gives 404.
        Assert.True((await client.DeleteAsync($"/api/expenses/{other}")).IsSuccessStatusCode);
        Assert.Equal(404, (int)(await client.GetAsync($"/api/expenses/{other}")).StatusCode);
    }

    [Fact]
    public async Task Locked_fiscal_period_refuses_expense_writes_but_takes_the_reversal()
    {
        var client = await server.SignInAsync();
        // Subtracting the day of the month gives the previous month's last day: on the 17th, going
        // back 17 days.
        var lastMonth = Today.AddDays(-Today.Day);
        var request = new SaveExpenseRequest(lastMonth, "Facture du mois dernier", null, 30_000, 0, await CategoryAsync(client, "Autre"), null, true);
        var id = (await client.PostOk<SaveExpenseResultDto>("/api/expenses", request)).Detail.Row.Id;
        // Closing that month locks it, and from then on creating, editing or deleting an expense
        // dated in it answers 409.
        await client.PostOk<CloseMonthResultDto>("/api/fiscal/periods/close", new CloseMonthRequest(lastMonth.Year, lastMonth.Month));

        Assert.True((await client.GetOk<ExpenseDetailDto>($"/api/expenses/{id}")).Row.IsLocked);
        await client.PostAsJsonAsync("/api/expenses", request).Refused(409, "ERR-M08-04");
        // The with copy changes only the amount.
        await client.PutAsJsonAsync($"/api/expenses/{id}", request with { AmountTtcCts = 40_000 }).Refused(409, "ERR-M08-04");
        await client.DeleteAsync($"/api/expenses/{id}").Refused(409, "ERR-M08-04");
        // Reversal is still accepted because its entry is dated today, in an open period.
        var reversal = await client.PostOk<ExpenseDetailDto>($"/api/expenses/{id}/reverse");
        Assert.Equal((Today, -30_000L), (reversal.Row.EntryDate, reversal.Row.AmountTtcCts));
    }

    [Fact]
    public async Task Recurring_template_reminds_when_the_worker_runs_and_its_confirmation_enters_the_expense()
    {
        var client = await server.SignInAsync();
        var category = await CategoryAsync(client, "Énergie & télécom");
        // A template due on day 29 is refused, while one due on day 1 is accepted below.
        await client.PostAsJsonAsync("/api/expenses/recurrences", new SaveRecurringExpenseRequest("Jour 29", 1_000, category, null, 29)).Refused(400, "ERR-M08-10");
        var template = await client.PostOk<RecurringExpenseDto>("/api/expenses/recurrences", new SaveRecurringExpenseRequest("Abonnement internet", 350_000, category, null, 1));

        // The worker's daily pass, run twice: one reminder for the month.
        var worker = server.Services.GetServices<IHostedService>().OfType<RecurringExpenseWorker>().Single();
        // RunSweepAsync is private and reached by reflection; renaming it makes GetMethod return
        // null and breaks the test at run time. Invoke returns the method's Task, which is then
        // awaited.
        var sweep = typeof(RecurringExpenseWorker).GetMethod("RunSweepAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        await (Task)sweep.Invoke(worker, [CancellationToken.None])!;
        await (Task)sweep.Invoke(worker, [CancellationToken.None])!;

        var firstOfMonth = Today.AddDays(1 - Today.Day);
        // The template's due day is 1, so the reminder falls due on the first of the current
        // month.
        var pending = (await client.GetOk<List<PendingRecurrenceDto>>("/api/expenses/recurrences/pending")).Single(p => p.TemplateId == template.Id);
        Assert.Equal((firstOfMonth, 350_000L), (pending.DueDate, pending.AmountTtcCts));

        // Confirmed twice at once (a double submit): one expense, that both answers return.
        var both = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ =>
            client.PostOk<SaveExpenseResultDto>("/api/expenses/recurrences/confirm", new ConfirmRecurrenceRequest(pending.ReminderId, 362_000))));
        // The confirmed amount (362_000) differs from the template's (350_000), and the expense
        // takes the confirmed amount.
        var confirmed = both[0];
        Assert.Equal(confirmed.Detail.Row.Id, both[1].Detail.Row.Id);
        Assert.Equal((firstOfMonth, 362_000L, "Abonnement internet"), (confirmed.Detail.Row.EntryDate, confirmed.Detail.Row.AmountTtcCts, confirmed.Detail.Row.Label));
        Assert.DoesNotContain(await client.GetOk<List<PendingRecurrenceDto>>("/api/expenses/recurrences/pending"), p => p.TemplateId == template.Id);
        // After confirmation the template records the current year and month in yyyy-MM form as
        // its last generated period.
        Assert.Equal($"{Today:yyyy-MM}", (await client.GetOk<List<RecurringExpenseDto>>("/api/expenses/recurrences")).Single(r => r.Id == template.Id).LastGeneratedPeriod);
    }

    /// <summary>
    /// Internal static so other test classes can reuse it; it looks up a category id by its French
    /// label, and Single throws if the label is missing or appears twice.
    /// </summary>
    internal static async Task<int> CategoryAsync(HttpClient client, string labelFr)
        => (await client.GetOk<List<ExpenseCategoryDto>>("/api/expenses/categories")).Single(c => c.LabelFr == labelFr).Id;
}
