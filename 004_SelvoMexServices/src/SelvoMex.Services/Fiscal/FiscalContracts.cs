using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.Services.Fiscal;

/// <summary>
/// Module M15: monthly declaration generation and marking (FR: 10.2–10.4). Consumes M13's
/// grids, M14's IRG and social figures, M11's validated receipts/settlements, M09's balance
/// sheet, M12's professional scope and declared IS parameters; writes DECLARATION,
/// DECLARATION_LINE and AUDIT_TRAIL.
/// </summary>
public interface IDeclarationService
{
    /// <summary>G50 draft (FR: 10.2 #1–#6) for the calendar month [year, month]; nothing is written.</summary>
    Task<FiscalOperationResult<G50DraftDto>> ComputeG50DraftAsync(int year, int month, CancellationToken cancellationToken = default);

    /// <summary>
    /// The single controlled generation action (FR: 10.2 #7): re-checks the month's M13
    /// closure, creates the DRAFT declaration, its immutable T2-transparency lines and the
    /// AUDIT_TRAIL row, in the action's transaction envelope. Rejects a month already
    /// declared (ERR-M15-09) and a missing M13 month closure (ERR-M15-08).
    /// </summary>
    Task<FiscalOperationResult<DeclarationRowDto>> GenerateG50Async(GenerateG50Request request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Marks a DRAFT G50 as declared (FR: 10.4 #1) with at least one of the three confirmation fields.</summary>
    Task<FiscalOperationResult<DeclarationRowDto>> MarkFiledAsync(int declarationId, MarkDeclarationRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Marks a DRAFT G50 as paid (FR: 10.4 #2) with at least one of the three confirmation fields.</summary>
    Task<FiscalOperationResult<DeclarationRowDto>> MarkPaidAsync(int declarationId, MarkDeclarationRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    // §10.3 draft drafts — M15 (ADR-074).

    /// <summary>Annual drafts (FR: 10.3 #1) for the calendar year: CA declarations, IS (if subject), synthesis.</summary>
    Task<FiscalOperationResult<AnnualDeclarationSetDto>> ComputeAnnualDraftsAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>The single controlled generation action for one annual declaration (ADR-074 §9e-8 envelope + ADR-075 §10c-4 consistency guards).</summary>
    Task<FiscalOperationResult<DeclarationRowDto>> GenerateAnnualAsync(GenerateAnnualRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>The tenant's declarations of a calendar year (monthly and annual), generation order.</summary>
    Task<IReadOnlyList<DeclarationRowDto>> ListAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>The state lines ordered for display; NotFound out of the tenant scope.</summary>
    Task<IReadOnlyList<G50LineDto>> GetLinesAsync(int declarationId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: the government fiscal calendar (FR: 10.1) — one tenant scope per module,
/// the shared M09 fiscal-year-end-day setting drives AN01 (DecisionJournal 2026-05-17).
/// </summary>
public interface IFiscalCalendarService
{
    // ADR-077 §11 M16 operation 1: FISCAL horizon only — derived ADMIN and WORKFLOW
    // reminders are no longer materialised on reads (Recordatorios/Alertas service), and the
    // retired preparatory M16 deadlines are not auto-created.
    Task<FiscalCalendarDto> GetCalendarAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>(Re)generates the year's contractual calendar, keeping "done" marks (ADR-062 §9.6).</summary>
    Task<FiscalOperationResult<GenerateCalendarResultDto>> GenerateYearAsync(GenerateCalendarRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<FiscalEventDto>> CreateEventAsync(CreateFiscalEventRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<FiscalEventDto>> UpdateEventAsync(int eventId, UpdateFiscalEventRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<FiscalEventDto>> SetDoneAsync(int eventId, bool isDone, FiscalActionContext context, CancellationToken cancellationToken = default);
}

/// <summary>M15 fiscal dashboard (FR: 10.9) — profile strip, declaration statuses, alerts.</summary>
public interface IFiscalDashboardService
{
    Task<FiscalDashboardDto> GetAsync(int year, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: the tenant professional fiscal profile — the declared IS regime and options
/// (FR: 10.2 #6, 10.9) and the optional income-tax AGA choice (FR: 10.5). The single
/// mutation is the upsert of FISCAL_PROFILE, audited with its § section; allowed-regime and
/// CEHR validation stay in the domain profile value.
/// </summary>
public interface IFiscalProfileService
{
    Task<FiscalProfileListDto> GetProfileAsync(CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<FiscalProfileListDto>> SaveProfileAsync(SaveFiscalProfileRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: fixed-asset amortisation schedules for the IS estimate and the annual IS
/// declaration (FR: 10.7 — ADR-072). One tenant scope per module; the list view runs inside
/// the caller's transaction (ADR-062 §9.21 — any fiscal-year entry may ground a selectable
/// schedule).
/// </summary>
public interface IFixedAssetService
{
    Task<IReadOnlyList<FixedAssetDto>> GetAssetsAsync(CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<FixedAssetDto>> CreateAssetAsync(SaveFixedAssetRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<FixedAssetDto>> UpdateAssetAsync(int assetId, SaveFixedAssetRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<FixedAssetDto>> DisposeAssetAsync(int assetId, DisposeFixedAssetRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<bool>> DeleteAssetAsync(int assetId, FiscalActionContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: the M13 declared-revenue periods (journal and month closure).
/// </summary>
public interface IFiscalPeriodService
{
    Task<FiscalRevenueJournalDto> GetRevenueJournalAsync(int year, int month, CancellationToken cancellationToken = default);

    Task<FiscalExpenseJournalDto> GetExpenseJournalAsync(int year, int month, CancellationToken cancellationToken = default);

    Task<MonthClosurePreviewDto> GetClosurePreviewAsync(int year, int month, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<CloseMonthResultDto>> CloseMonthAsync(CloseMonthRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: the annual income-tax and IS estimates (FR: 10.5, 10.7). Reads M13 revenue
/// and M14 social-charge amounts; never writes M13/M14 nor DECLARATION* tables. The
/// read-only views run as caller's context; the single M15 FISCAL_ESTIMATE write isolates
/// its RepeatableRead transaction boundary (ADR-066 §9.5/§9.6).
/// </summary>
public partial interface IFiscalEstimateService
{
    Task<FiscalOperationResult<FiscalEstimateDto>> GetEstimateAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>Recomputes from the given inputs without reading or writing M13 figures (consistency, ADR-066 §9.4).</summary>
    Task<FiscalOperationResult<FiscalEstimateDto>> SimulateAsync(SimulateEstimateRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: the annual social-charges recap and the on-paper UR00 declaration (ADR-067
/// §9.7–§9.8). GetCasnosAsync/GenerateCasnosAsync/PayCasnosAsync own the CASNOS state
/// machine; PayCasnosAsync isolates its booleans-first RepeatableRead boundary
/// (ADR-066 §9.6).
/// </summary>
public partial interface IFiscalEstimateService
{
    Task<FiscalOperationResult<CasnosDto>> GetCasnosAsync(int year, CancellationToken cancellationToken = default);

    /// <summary>UR00 generation from the quarterly-paid declared revenue; GENERATED at most once per (tenant, fiscal year).</summary>
    Task<FiscalOperationResult<CasnosDto>> GenerateCasnosAsync(GenerateCasnosRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Supervised payment marking (REAL mode only; MOCK pays at generation).</summary>
    Task<FiscalOperationResult<CasnosDto>> PayCasnosAsync(int year, PayCasnosRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: the accountant export (FR: 10.8). Reads accounting entries in the caller's
/// context; the single M15 EXPORT_BATCH + SendEvent write per export isolates its
/// booleans-first RepeatableRead boundary (ADR-066 §9.5/§9.6).
/// </summary>
public interface IFiscalExportService
{
    /// <summary>Entries in [from, until] with adjustments signed; Conflict on an inverted/mixed range.</summary>
    Task<FiscalOperationResult<FiscalExportContentDto>> GetContentAsync(DateOnly from, DateOnly until, CancellationToken cancellationToken = default);

    /// <summary>Records one confirmed download atomically (ADR-062 §9.18); Conflict on nothing to export or overlap without replace.</summary>
    Task<FiscalOperationResult<ExportBatchRowDto>> RecordAsync(RecordExportRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>The tenant's batches of a calendar year, newest first.</summary>
    Task<IReadOnlyList<ExportBatchRowDto>> ListAsync(int year, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15: fiscal-side payroll records and the social-charges recap (FR: 10.6).
/// Salary-side figures are mocked, computed from Moroccan rules, non-ANCFCC as a single
/// recapitulative "Salariés" URSSAF row.
/// </summary>
public interface IPayrollService
{
    Task<IReadOnlyList<EmployeeDto>> GetEmployeesAsync(bool includeInactive = false, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<EmployeeDto>> CreateEmployeeAsync(SaveEmployeeRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<EmployeeDto>> UpdateEmployeeAsync(int employeeId, SaveEmployeeRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Get-or-generate of the month's payslips (an IS-subject tenant without a profile triggers the lazy profile gate first).</summary>
    Task<FiscalOperationResult<IReadOnlyList<PayslipDto>>> GetMonthAsync(int year, int month, CancellationToken cancellationToken = default);

    Task<FiscalOperationResult<PayslipDto>> ValidateAsync(ValidatePayslipRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>The social recap of [year] or its quarter (G41 gateway); changes without an R-directive track-3 rule are operations 22–26.</summary>
    Task<FiscalOperationResult<SocialRecapDto>> GetSocialRecapAsync(int year, int? quarter, CancellationToken cancellationToken = default);

    /// <summary>Supervised generation of the non-ANCFCC social declaration from the recap (FR: 10.6 #4, ADR-072 §9d-2 decision d4-D/d6-A).</summary>
    Task<FiscalOperationResult<DeclarationRowDto>> GenerateSocialRecapAsync(GenerateSocialRecapRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);
}

/// <summary>
/// Module M15 tax referential (FR: 10.10, ADR-072 §9d-4): the versioned tax, CNSS and IRG
/// parameters with their annual and salary scales. GetAsync reads the caller's transaction;
/// SaveParameterAsync/SaveAnnualScaleAsync/ImportSalaryScaleAsync open their own immediate
/// transaction on the M15 master scope (master scopes reject Serializable — ADR-074).
/// </summary>
public interface ITaxReferentialService
{
    /// <summary>The referential with each version's scales; includeClosed adds superseded parameters and scales.</summary>
    Task<TaxReferentialDto> GetAsync(bool includeClosed, CancellationToken cancellationToken = default);

    /// <summary>Adds a materialised version of a catalogued code; the declared editable CNSS rates update the live values.</summary>
    Task<FiscalOperationResult<TaxParameterRowDto>> SaveParameterAsync(SaveTaxParameterRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Upserts one APPLICATIVE PER/ANNUAL income-tax row per tranche (fraction 0–1, montant = ½ plafond, cumul = PAO).</summary>
    Task<FiscalOperationResult<int>> SaveAnnualScaleAsync(SaveIrgScaleRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);

    /// <summary>Replaces the monthly salary-scale rows from the official bracket table (nearest-tranche 17.47 conformance gate).</summary>
    Task<FiscalOperationResult<int>> ImportSalaryScaleAsync(ImportIrgSalaryScaleRequest request, FiscalActionContext context, CancellationToken cancellationToken = default);
}

public static class FiscalErrorCodes
{
    public const string ProfileFieldRequired = "ERR-M15-14";
    public const string ClosureNotAllowed = "ERR-M15-04";
    public const string ClosureVariance = "ERR-M15-05";
    public const string DepreciationCategoryReserved = "ERR-M15-06";
    public const string InvalidAmortizationDuration = "ERR-M15-12";
    public const string TaxParameterMissing = "ERR-M15-07";
    public const string PeriodNotLocked = "ERR-M15-08";
    public const string DeclarationAlreadyExists = "ERR-M15-09";
    public const string DeclarationMarkingNotAllowed = "ERR-M15-10";
    public const string DeclarationNotDue = "ERR-M15-15";
    public const string ReferentialVersionExists = "ERR-M15-16";
    public const string ScaleIncoherent = "ERR-M15-17";
    public const string CasnosIncomeRequired = "ERR-M15-13";
    public const string PayslipAlreadyValidated = "ERR-M15-11";
}

public enum FiscalOperationStatus
{
    Success = 1,
    Invalid = 2,
    Validation = Invalid,
    Forbidden = 3,
    Conflict = 4,
    NotFound = 5
}
