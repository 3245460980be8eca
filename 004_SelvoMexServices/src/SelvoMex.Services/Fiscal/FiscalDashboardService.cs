using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Fiscal;

// Tableau de bord d'une année : les agrégats des mois clos (CA, charges déductibles,
// bénéfice, en centimes), l'estimation d'impôt selon le régime en vigueur au 31/12,
// les 5 prochaines échéances non validées, le nombre d'échéances en retard et les
// dernières déclarations. Lectures pures : aucune donnée n'est modifiée.
public sealed class FiscalDashboardService : IFiscalDashboardService
{
    private const int DeadlineCount = 5;
    private const int RecentDeclarationCount = 5;

    private readonly SelvoMexDbContext _db;
    private readonly IFiscalEstimateService _estimates;
    private readonly IDeclarationService _declarations;
    private readonly IClock _clock;

    public FiscalDashboardService(
        SelvoMexDbContext db,
        IFiscalEstimateService estimates,
        IDeclarationService declarations,
        IClock clock)
    {
        ArgumentNullException.ThrowIfNull(estimates);
        ArgumentNullException.ThrowIfNull(declarations);
        ArgumentNullException.ThrowIfNull(clock);
        _db = db;
        _estimates = estimates;
        _declarations = declarations;
        _clock = clock;
    }

    public async Task<FiscalDashboardDto> GetAsync(int year, CancellationToken cancellationToken = default)
    {
        var today = _clock.Today;

        var regime = await FiscalProfileLookup.EffectiveAt(_db, new DateOnly(year, 12, 31))
            .AsNoTracking()
            .Select(p => (TaxRegime?)p.Regime)
            .FirstOrDefaultAsync(cancellationToken) ?? TaxRegime.Ifu;

        var closed = await FiscalYearTotals.ClosedMonthsAsync(_db, year, cancellationToken);
        var sums = await FiscalYearTotals.LoadAsync(_db, year, closed, cancellationToken);

        // Le dashboard est une lecture pure : une estimation en échec n'interrompt pas
        // la lecture, son motif est renvoyé et les montants estimés valent zéro.
        var estimateResult = await _estimates.GetEstimateAsync(year, cancellationToken);
        var estimate = estimateResult.Status == FiscalOperationStatus.Success ? estimateResult.Value : null;

        var deadlines = await LoadDeadlinesAsync(today, cancellationToken);

        var pendingDeclarations = await _db.FiscalEvents.AsNoTracking()
            .CountAsync(
                e => e.Status != FiscalEventStatus.Validated &&
                     e.DueDate < today,
                cancellationToken);

        var declarations = await _declarations.ListAsync(year, cancellationToken);

        return new FiscalDashboardDto(
            Year: year,
            Regime: regime,
            ClosedMonths: closed.Count,
            HasProjection: closed.Count > 0,
            TurnoverCts: sums.TurnoverCts,
            DeductibleCts: sums.DeductibleCts,
            ProfitCts: sums.TurnoverCts - sums.DeductibleCts,
            EstimatedTaxCts: estimate is null
                ? 0L
                : regime == TaxRegime.Ifu ? estimate.IfuTaxCts : estimate.IrgTaxCts,
            ProjectedTurnoverCts: estimate?.TurnoverCts ?? 0L,
            IfuThresholdCts: estimate?.IfuThresholdCts ?? 0L,
            IsOverIfuThreshold: estimate is { IsOverIfuThreshold: true } && regime == TaxRegime.Ifu,
            MissingParameter: estimateResult.Status == FiscalOperationStatus.Success
                ? null
                : estimateResult.ErrorArgument,
            Deadlines: deadlines,
            OverdueCount: pendingDeclarations,
            RecentDeclarations: [.. declarations.Take(RecentDeclarationCount)],
            closed.Count > 0 ? closed[^1] : (int?)null);
    }

    // Les 5 échéances non validées aux dates les plus proches, toutes années confondues ;
    // une échéance ouverte dont la date est passée est présentée comme en retard.
    // Le libellé de la règle d'échéance prime sur le titre de l'événement.
    private async Task<List<FiscalDeadlineDto>> LoadDeadlinesAsync(
        DateOnly today,
        CancellationToken cancellationToken)
    {
        return [.. (await _db.FiscalEvents.AsNoTracking()
            .Where(e => e.Status != FiscalEventStatus.Validated)
            .OrderBy(e => e.DueDate)
            .Take(DeadlineCount)
            .Select(e => new
            {
                e.Id,
                e.Title,
                LabelFr = e.DeadlineRule == null ? e.Title : e.DeadlineRule.LabelFr,
                LabelAr = e.DeadlineRule == null ? e.Title : e.DeadlineRule.LabelAr,
                e.DueDate,
                e.Status,
            })
            .ToListAsync(cancellationToken))
            .Select(e => new FiscalDeadlineDto(
                e.Id,
                e.LabelFr,
                e.LabelAr,
                e.DueDate,
                e.Status == FiscalEventStatus.Open && e.DueDate < today
                    ? FiscalEventStatus.Overdue
                    : e.Status,
                e.DueDate.DayNumber - today.DayNumber))];
    }
}
