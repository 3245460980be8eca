/*
 * Prepares one server on which the previous month is closed under a VAT-liable real-regime
 * profile, then runs the fiscal tests against it. ClosedMonthServer is the class fixture:
 * InitializeAsync saves the profile, books one expense of 119 000 cents with 19 000 of VAT in that
 * month, then closes the month, so every FiscalTests test starts from a locked period with known
 * VAT. All tests share one signed-in client and one server, and several of them add profile
 * versions, referential versions, employees or declarations. Their assertions stay on values the
 * test itself sets or reads back from the server.
 */
using System.Net.Http.Json;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Tests.Server;

/// <summary>The server with last month closed under a VAT-liable profile, after an expense with 190 DA of VAT was booked in it.</summary>
public sealed class ClosedMonthServer : IAsyncLifetime
{
    /// <summary>
    /// This fixture creates its own ServerFixture rather than receiving one, and disposes it in
    /// DisposeAsync.
    /// </summary>
    public ServerFixture Server { get; } = new();

    /// <summary>The admin, signed in.</summary>
    public HttpClient Client { get; private set; } = null!;

    /// <summary>First day of the closed month.</summary>
    public DateOnly Month { get; private set; }

    public async Task InitializeAsync()
    {
        var client = Client = await Server.SignInAsync();
        // First day of the previous month: for 17 March, AddDays(1 - 17) gives 1 March and
        // AddMonths(-1) gives 1 February.
        Month = Server.Clock.Today.AddDays(1 - Server.Clock.Today.Day).AddMonths(-1);
        // The profile takes effect on the first day of that month, so the whole closed month falls
        // under a VAT-liable profile.
        await client.PostOk<FiscalProfileListDto>("/api/fiscal/profile",
            new SaveFiscalProfileRequest("Cabinet Test", "000111222333444", null, null, null, Month, TaxRegime.Real, IsVatLiable: true));
        // Dated the 10th of the month, 119_000 cents TTC of which 19_000 is VAT; the G50 and
        // export tests read these figures back.
        await client.PostOk<SaveExpenseResultDto>("/api/expenses",
            new SaveExpenseRequest(Month.AddDays(9), "Matériel", "FA-9", 119_000, 19_000, await ExpensesTests.CategoryAsync(client, "Autre"), null, true));
        // The close must come after the booking, since writes into a closed month are refused.
        await client.PostOk<CloseMonthResultDto>("/api/fiscal/periods/close", new CloseMonthRequest(Month.Year, Month.Month));
    }

    public Task DisposeAsync()
    {
        Server.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Fiscal I and II (M15): profile, periods, calendar, declarations, referential, dashboard, payroll, estimates, assets, exports.</summary>
public sealed class FiscalTests(ClosedMonthServer closed) : IClassFixture<ClosedMonthServer>
{
    /// <summary>
    /// One client for every test, signed in once by the fixture.
    /// </summary>
    private readonly HttpClient client = closed.Client;

    private DateOnly Today => closed.Server.Clock.Today;

    /// <summary>
    /// Journal URL for the closed month; the tests pass "expenses" or "revenue" as the kind.
    /// </summary>
    private string Journal(string kind) => $"/api/fiscal/journal/{kind}?year={closed.Month.Year}&month={closed.Month.Month}";

    [Fact]
    public async Task Fiscal_profile_is_saved_and_read()
    {
        // The active profile is read first so its id, regime and VAT flag can be compared with the
        // new version.
        var before = (await client.GetOk<FiscalProfileListDto>("/api/fiscal/profile")).Active!;
        // The request gives no effective date, regime or VAT flag; the assertion below expects the
        // new version to start today and to keep the previous regime and VAT flag.
        await client.PostOk<FiscalProfileListDto>("/api/fiscal/profile", new SaveFiscalProfileRequest("Cabinet Dr Test", "001122334455667", "NIS-1", null, "CDI Alger", null));
        var profile = await client.GetOk<FiscalProfileListDto>("/api/fiscal/profile");
        var active = profile.Active!;
        Assert.Equal(("Cabinet Dr Test", "001122334455667", "CDI Alger", Today, before.Regime, before.IsVatLiable),
            (active.BusinessName, active.Nif, active.TaxOffice, active.EffectiveFrom, active.Regime, active.IsVatLiable));
        // The earlier version stays in the history, marked inactive.
        Assert.Contains(profile.Versions, v => v.Id == before.Id && !v.IsActive);
    }

    [Fact]
    public async Task Locked_period_refuses_writes_and_a_second_closure()
    {
        var journal = await client.GetOk<FiscalExpenseJournalDto>(Journal("expenses"));
        // Both the period and each of its rows report the lock.
        Assert.True(journal.IsLocked && journal.Rows.All(r => r.IsLocked));
        await client.PostAsJsonAsync("/api/expenses", new SaveExpenseRequest(closed.Month, "Oubli", null, 10_000, 0,
            await ExpensesTests.CategoryAsync(client, "Autre"), null, true)).Refused(409, "ERR-M08-04");
        // Closing the same month again is refused with 409 and ERR-M15-04.
        await client.PostAsJsonAsync("/api/fiscal/periods/close", new CloseMonthRequest(closed.Month.Year, closed.Month.Month)).Refused(409, "ERR-M15-04");
    }

    [Fact]
    public async Task Calendar_lists_the_deadlines_of_the_profile_regime()
    {
        // Uses next year with an IFU profile starting 1 January of it, so the calendar is built
        // for that regime.
        var year = Today.Year + 1;
        await client.PostOk<FiscalProfileListDto>("/api/fiscal/profile",
            new SaveFiscalProfileRequest("Cabinet Test", "000111222333444", null, null, null, new DateOnly(year, 1, 1), TaxRegime.Ifu));
        var generated = await client.PostOk<GenerateCalendarResultDto>("/api/fiscal/calendar/generate", new GenerateCalendarRequest(year));
        // All 11 events are newly created, since no calendar existed for that year.
        Assert.Equal((11, 11), (generated.CreatedCount, generated.TotalCount));

        var calendar = await client.GetOk<FiscalCalendarDto>($"/api/fiscal/calendar/{year}");
        Assert.Equal((TaxRegime.Ifu, true), (calendar.Regime, calendar.HasProfile));
        Assert.Equal([new(year, 4, 30), new(year, 7, 30), new(year, 10, 30)], // the fourth quarter's falls next January
            calendar.Events.Where(e => e.RuleCode == "CNAS_QUARTER").Select(e => e.DueDate));
        // No monthly G50 deadline appears under the IFU regime.
        Assert.DoesNotContain(calendar.Events, e => e.RuleCode == "G50_MONTHLY");
    }

    [Fact]
    public async Task G50_is_prepared_from_the_closed_month_generated_once_and_filed()
    {
        var (year, month) = (closed.Month.Year, closed.Month.Month);
        var revenues = await client.GetOk<FiscalRevenueJournalDto>(Journal("revenue"));
        // The deductible VAT is exactly the 19_000 from the fixture's expense.
        Assert.Equal(19_000, (await client.GetOk<FiscalExpenseJournalDto>(Journal("expenses"))).VatDeductibleCts);

        var draft = await client.GetOk<G50DraftDto>($"/api/fiscal/g50/{year}/{month}");
        Assert.True(draft.IsPeriodLocked && draft.IsVatLiable);
        // The turnover rubric takes the revenue journal total as its base, and deductible VAT
        // takes the fixture's VAT.
        Assert.Equal((revenues.TotalCts, 19_000L), (draft.Lines.Single(l => l.RubricCode == "CA_ACTES").BaseCts, draft.Lines.Single(l => l.RubricCode == "TVA_DEDUCTIBLE").AmountCts));

        // The third argument is added to the draft total, as the next assertion shows: total =
        // draft.TotalCts + 50_000.
        var request = new GenerateG50Request(year, month, 50_000);
        var declaration = await client.PostOk<DeclarationRowDto>("/api/fiscal/g50", request);
        Assert.Equal((DeclarationStatus.Generated, draft.TotalCts + 50_000), (declaration.Status, declaration.TotalCts));
        // Generating the same month again is refused with 409 and ERR-M15-09.
        await client.PostAsJsonAsync("/api/fiscal/g50", request).Refused(409, "ERR-M15-09");

        // No filing date is given; the result below expects today.
        var filed = await client.PostOk<DeclarationRowDto>($"/api/fiscal/declarations/{declaration.Id}/filed", new MarkDeclarationRequest(null));
        Assert.Equal((DeclarationStatus.Filed, Today), (filed.Status, filed.FiledDate));
        // Filing an already filed declaration is refused with ERR-M15-10.
        await client.PostAsJsonAsync($"/api/fiscal/declarations/{declaration.Id}/filed", new MarkDeclarationRequest(null)).Refused(409, "ERR-M15-10");
        Assert.Contains(await client.GetOk<List<DeclarationRowDto>>($"/api/fiscal/declarations/{year}"), d => d.Id == declaration.Id);
    }

    [Fact]
    public async Task Tax_referential_answers_the_rates_and_the_dashboard_shows_them()
    {
        var referential = await client.GetOk<TaxReferentialDto>("/api/fiscal/referential");
        // Takes the version in force for a code; Single fails if none or more than one is in
        // force.
        decimal Rate(string code) => referential.Parameters.Single(p => p.Code == code && p.IsInForce).Value;
        Assert.Equal((12m, 9m, 15m, 8_000_000m), (Rate("IFU_TAUX"), Rate("CNAS_SALARIAL"), Rate("CASNOS_TAUX"), Rate("IFU_SEUIL")));
        // In-force annual bracket rates, compared in the order the referential returns them.
        Assert.Equal([0d, 23d, 27d, 30d, 33d, 35d], referential.AnnualBrackets.Where(b => b.IsInForce).Select(b => b.RatePercent));

        var dashboard = await client.GetOk<FiscalDashboardDto>($"/api/fiscal/dashboard/{closed.Month.Year}");
        var estimate = await client.GetOk<FiscalEstimateDto>($"/api/fiscal/estimate/{closed.Month.Year}");
        var turnover = (await client.GetOk<FiscalRevenueJournalDto>(Journal("revenue"))).TotalCts;
        // The threshold in cents is IFU_SEUIL times 100: 8_000_000 DA gives 800_000_000. One month
        // is closed, the fixture's.
        Assert.Equal(((string?)null, 1, 800_000_000L, turnover), (dashboard.MissingParameter, dashboard.ClosedMonths, dashboard.IfuThresholdCts, dashboard.TurnoverCts));
        // The dashboard repeats the estimate endpoint's IRG and projected turnover.
        Assert.Equal((estimate.IrgTaxCts, estimate.TurnoverCts), (dashboard.EstimatedTaxCts, dashboard.ProjectedTurnoverCts));
    }

    [Fact]
    public async Task Referential_version_dated_before_the_seeded_one_ends_the_day_before_it()
    {
        var (start, end) = (new DateOnly(2025, 1, 1), new DateOnly(2025, 12, 31));
        // 700 000 DA profit under the seeded 2026 scale: 114 600 DA of IRG, before and after the 2025 versions.
        var estimate = new SimulateEstimateRequest(2026, 70_000_000, 0);
        // Simulated before any 2025 version is saved, so the same call after the saves must give
        // the same IRG.
        Assert.Equal(11_460_000L, (await client.PostOk<FiscalEstimateDto>("/api/fiscal/estimate/simulate", estimate)).IrgTaxCts);
        // A one-bracket annual scale starting in 2025, earlier than the seeded one, which must not
        // change the 2026 result.
        await client.PostOk<int>("/api/fiscal/referential/irg-annual", new SaveIrgScaleRequest(start, [new(0, null, 10)]));
        // No salary scale is seeded: two far-off ones, the earlier saved last, leave today's payroll as it was.
        await client.PostOk<int>("/api/fiscal/referential/irg-salary", new ImportIrgSalaryScaleRequest(new(2100, 1, 1), "0;;0"));
        // Saved after the 2100 scale although it starts earlier; it is expected to end on 31
        // December 2099, the day before the later one starts.
        await client.PostOk<int>("/api/fiscal/referential/irg-salary", new ImportIrgSalaryScaleRequest(new(2099, 1, 1), "0;;0"));
        // The end date is left null; the server sets it, and the test expects 31 December 2025.
        var parameter = await client.PostOk<TaxParameterRowDto>("/api/fiscal/referential/parameters",
            new SaveTaxParameterRequest("IFU_TAUX", 10m, TaxParameterUnit.Percent, start, null));

        Assert.Equal(11_460_000L, (await client.PostOk<FiscalEstimateDto>("/api/fiscal/estimate/simulate", estimate)).IrgTaxCts);
        // includeClosed=true so versions with an end date are listed too.
        var referential = await client.GetOk<TaxReferentialDto>("/api/fiscal/referential?includeClosed=true");
        Assert.Equal(end, parameter.EndDate);
        Assert.Equal([end], referential.AnnualBrackets.Where(b => b.StartDate == start).Select(b => b.EndDate));
        Assert.Equal([new DateOnly(2099, 12, 31)], referential.SalarySteps.Where(s => s.StartDate.Year == 2099).Select(s => s.EndDate));
    }

    [Fact]
    public async Task Payslip_is_computed_with_the_seeded_scale_validated_once_and_recapped()
    {
        var (year, month) = (Today.Year, Today.Month);
        // Only the post salary changes between calls; the other fields stay fixed.
        SaveEmployeeRequest Employee(long postCts) => new("Assistante", "Nadia", "Assistante", "SS-123", null, postCts, 0);
        var employeeId = (await client.PostOk<EmployeeDto>("/api/fiscal/employees", Employee(5_000_000))).Id;
        // Several payslips may exist for the month, so the one for this employee is picked.
        async Task<PayslipDto> PayslipAsync() => (await client.GetOk<List<PayslipDto>>($"/api/fiscal/payslips/{year}/{month}")).Single(p => p.EmployeeId == employeeId);

        // 50 000 DA: CNAS 9 % = 4 500; IRG on 45 500 x 12 by bracket = 73 020 / 12 = 6 085, less the abatement cap of 1 500.
        var payslip = await PayslipAsync();
        // Employer CNAS 1_275_000 is 25.5 % of 5_000_000; IRG base is 5_000_000 - 450_000 =
        // 4_550_000; IRG withheld is 608_500 - 150_000 = 458_500; net is 4_550_000 - 458_500 =
        // 4_091_500.
        Assert.Equal((5_000_000L, 450_000L, 1_275_000L, 4_550_000L, 458_500L, 4_091_500L),
            (payslip.GrossCts, payslip.CnasEmployeeCts, payslip.CnasEmployerCts, payslip.IrgBaseCts, payslip.IrgWithheldCts, payslip.NetPayCts));
        var validate = new ValidatePayslipRequest(employeeId, year, month);
        Assert.Equal(PayslipStatus.Validated, (await client.PostOk<PayslipDto>("/api/fiscal/payslips/validate", validate)).Status);
        // Validating the same payslip again is refused with 409 and ERR-M15-11.
        await client.PostAsJsonAsync("/api/fiscal/payslips/validate", validate).Refused(409, "ERR-M15-11");
        // Raising the salary after validation leaves the validated payslip at 5_000_000.
        await client.PutOk<EmployeeDto>($"/api/fiscal/employees/{employeeId}", Employee(6_000_000));
        Assert.Equal(5_000_000L, (await PayslipAsync()).GrossCts);

        // Month to quarter: month 5 gives (4 / 3) + 1 = 2.
        var quarter = ((month - 1) / 3) + 1;
        var recap = await client.GetOk<SocialRecapDto>($"/api/fiscal/social-recap/{year}?quarter={quarter}");
        // The quarter's recap matches this one payslip's gross and CNAS figures.
        Assert.Equal((5_000_000L, 450_000L, 1_275_000L), (recap.GrossCts, recap.CnasEmployeeCts, recap.CnasEmployerCts));
        var request = new GenerateSocialRecapRequest(year, quarter);
        // Recording the recap creates a declaration whose total is the recap's amount due; a
        // second one for the same quarter is refused.
        Assert.Equal(recap.TotalDueCts, (await client.PostOk<DeclarationRowDto>("/api/fiscal/social-recap", request)).TotalCts);
        await client.PostAsJsonAsync("/api/fiscal/social-recap", request).Refused(409, "ERR-M15-09");
    }

    [Fact]
    public async Task Estimate_is_simulated_and_the_CASNOS_assessed_once_then_paid()
    {
        var year = Today.Year;
        // 3 000 000 DA turnover, 2 000 000 DA profit: IFU 12 %; IRG 55 200 + 129 600 + 288 000 + 26 400 DA; CASNOS 15 %.
        var simulation = await client.PostOk<FiscalEstimateDto>("/api/fiscal/estimate/simulate", new SimulateEstimateRequest(year, 300_000_000, 100_000_000));
        // IFU 36_000_000 is 12 % of 300_000_000, and the first instalment is half of it; IRG is
        // the commented sum, 499 200 DA in cents; CASNOS is 15 % of the 2 000 000 DA profit, i.e.
        // 300_000_000 less 100_000_000 cents.
        Assert.Equal((36_000_000L, 18_000_000L, 49_920_000L, 30_000_000L), (simulation.IfuTaxCts, simulation.IfuFirstCts, simulation.IrgTaxCts, simulation.CasnosCts));

        // 100 000 DA declared: the base is raised to the 216 000 DA floor.
        var casnos = await client.PostOk<CasnosDto>("/api/fiscal/casnos", new GenerateCasnosRequest(year, 10_000_000));
        // The amount due is 15 % of the raised base: 21_600_000 × 0.15 = 3_240_000.
        Assert.Equal((21_600_000L, 3_240_000L, true), (casnos.RetainedBaseCts, casnos.AmountDueCts, casnos.IsGenerated));
        // A second assessment for the year is refused even with a different income.
        await client.PostAsJsonAsync("/api/fiscal/casnos", new GenerateCasnosRequest(year, 20_000_000)).Refused(409, "ERR-M15-09");
        // No payment date is given; the read below expects today.
        await client.PostOk<CasnosDto>($"/api/fiscal/casnos/{year}/pay", new PayCasnosRequest(3_240_000, null, "QUIT-1"));
        var paid = await client.GetOk<CasnosDto>($"/api/fiscal/casnos/{year}");
        Assert.Equal((3_240_000L, Today), (paid.AmountPaidCts, paid.PaymentDate));
    }

    [Fact]
    public async Task Fixed_asset_depreciation_is_listed()
    {
        var asset = await client.PostOk<FixedAssetDto>("/api/fiscal/assets", new SaveFixedAssetRequest("Autoclave", new DateOnly(Today.Year, 1, 1), 50_000_000, 5, null));
        var listed = (await client.GetOk<List<FixedAssetDto>>("/api/fiscal/assets")).Single(a => a.Id == asset.Id);
        // 50_000_000 over 5 years gives 10_000_000 a year; bought on 1 January this year, the net
        // book value is one dotation lower.
        Assert.Equal((10_000_000L, 40_000_000L), (listed.AnnualDotationCts, listed.NetBookValueCts));
    }

    [Fact]
    public async Task Export_batch_is_produced_for_the_closed_month_and_listed()
    {
        // From the first to the last day of the closed month.
        var (from, to) = (closed.Month, closed.Month.AddMonths(1).AddDays(-1));
        var content = await client.GetOk<FiscalExportContentDto>($"/api/fiscal/exports/content?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");
        Assert.True(content.IsFullyClosed);
        // The export's revenue lines add up to the revenue journal total for the month.
        Assert.Equal((await client.GetOk<FiscalRevenueJournalDto>(Journal("revenue"))).TotalCts, content.Revenues.Sum(r => r.AmountCts));
        Assert.Contains(content.Expenses, e => e.Reference == "FA-9" && e.VatCts == 19_000);

        // Records a zip batch with a path and an empty list, then finds it in that year's listing.
        var batch = await client.PostOk<ExportBatchRowDto>("/api/fiscal/exports", new RecordExportRequest(from, to, ExportFormat.Zip, "/exports/fiscal.zip", []));
        Assert.Contains(await client.GetOk<List<ExportBatchRowDto>>($"/api/fiscal/exports/{from.Year}"), b => b.Id == batch.Id);
    }
}
