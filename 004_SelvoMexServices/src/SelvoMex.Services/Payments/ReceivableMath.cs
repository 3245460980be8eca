using SelvoMex.Domain.Contracts.Payments;

namespace SelvoMex.Services.Payments;

/// <summary>
/// The pure receivable math — no EF Core, no I/O, no clock read. The FIFO
/// coverage of acts by paid cash, the debt age, the age band, the write-off
/// distribution and the per-plan totals all derive from the same FIFO order.
/// Every monetary value is <see cref="long"/> integer cents.
/// </summary>
public static class ReceivableMath
{
    /// <summary>
    /// One billable act as the sweep sees it. Money is <see cref="FeeCts"/>
    /// integer cents.
    /// </summary>
    /// <param name="ActId">The act's id; the tiebreaker of the oldest-first
    /// order.</param>
    /// <param name="Date">The act's date — the oldest-first sort key and the
    /// ageing date.</param>
    /// <param name="FeeCts">Total billed fee for the act, in integer cents.</param>
    /// <param name="TreatmentPlanId">The owning treatment plan, or <c>null</c> for
    /// an act without one (left out of <see cref="PerPlanTotals"/>).</param>
    public readonly record struct BillableAct(int ActId, DateOnly Date, long FeeCts, int? TreatmentPlanId);

    /// <summary>
    /// One act's coverage after the sweep — the act and how much of the patient's
    /// paid cash has been FIFO-attributed to it.
    /// </summary>
    public readonly record struct ActCoverage(BillableAct Act, long CoveredCts)
    {
        /// <summary>True when this act's fee is fully covered by attributed paid
        /// cash.</summary>
        public bool IsSettled => CoveredCts >= Act.FeeCts;

        /// <summary>What is still owed against this act, in integer cents.</summary>
        public long RemainingCts => Act.FeeCts - CoveredCts;
    }

    /// <summary>
    /// FIFO imputation oldest-first: walks <paramref name="acts"/> by
    /// <c>(Date, ActId)</c> ascending — <c>ActId</c> is the stable tiebreaker for
    /// acts of the same date — covering each with as much of the remaining pool
    /// <paramref name="totalPaidCts"/> as it can, until the pool is exhausted.
    /// Acts the pool does not reach carry <c>CoveredCts == 0</c>.
    /// </summary>
    /// <remarks>
    /// A negative pool counts as 0, and a negative fee is covered by nothing.
    /// A pool larger than the billed total leaves every act fully covered.
    /// </remarks>
    public static IReadOnlyList<ActCoverage> ImputeFifo(IEnumerable<BillableAct> acts, long totalPaidCts)
    {
        ArgumentNullException.ThrowIfNull(acts);
        // Clamping means a negative total cannot hand out negative coverage or enlarge the pool.
        long pool = Math.Max(0, totalPaidCts);

        // The ThenBy on ActId fixes the order for acts on the same date, so the same input always
        // yields the same coverage whatever order it arrives in.
        var ordered = acts.OrderBy(a => a.Date).ThenBy(a => a.ActId).ToList();
        var result = new List<ActCoverage>(ordered.Count);
        foreach (BillableAct act in ordered)
        {
            // Every act is covered in full while the pool lasts; the first act the
            // pool cannot cover keeps what is left, and every act after it gets 0.
            long covered = Math.Min(pool, Math.Max(0, act.FeeCts));
            // Example: a pool of 5 000 over fees of 3 000, 4 000 and 1 000 in that order gives
            // coverage of 3 000, 2 000 and 0.
            pool -= covered;
            result.Add(new ActCoverage(act, covered));
        }

        return result;
    }

    /// <summary>
    /// The number of whole days between the oldest still-unsettled act's date and
    /// <paramref name="today"/>; 0 when every act is settled or the oldest
    /// unsettled act lies in the future.
    /// </summary>
    public static int AgeInDays(IReadOnlyList<ActCoverage> coverages, DateOnly today)
    {
        ArgumentNullException.ThrowIfNull(coverages);
        // DefaultIfEmpty(today) keeps Min from throwing when nothing is unsettled, and it yields
        // an age of 0. A zero-fee act counts as settled, so it never ages the debt.
        DateOnly oldestUnsettled = coverages.Where(c => !c.IsSettled).Select(c => c.Act.Date).DefaultIfEmpty(today).Min();
        return Math.Max(0, today.DayNumber - oldestUnsettled.DayNumber);
    }

    /// <summary>
    /// The debt age band for <paramref name="ageDays"/>: up to 30 days, 31–60,
    /// 61–90 and 91 or more.
    /// </summary>
    public static DebtAgeBucket BucketFor(int ageDays) => ageDays switch
    {
        <= 30 => DebtAgeBucket.UpTo30,
        <= 60 => DebtAgeBucket.From31To60,
        <= 90 => DebtAgeBucket.From61To90,
        _ => DebtAgeBucket.Over90,
    };

    /// <summary>
    /// Distributes a write-off <paramref name="discountCts"/> (integer cents)
    /// across the unsettled acts proportionally to each one's
    /// <see cref="ActCoverage.RemainingCts"/>. Returns a per-act-id cut map whose
    /// sum is exactly <c>min(discountCts, Σ remaining)</c>; settled acts never
    /// receive a cut. This method writes nothing.
    /// </summary>
    public static IReadOnlyDictionary<int, long> DistributeDiscount(
        IReadOnlyList<ActCoverage> coverages,
        long discountCts)
    {
        ArgumentNullException.ThrowIfNull(coverages);
        var cuts = new Dictionary<int, long>();
        if (discountCts <= 0)
        {
            return cuts;
        }

        var unsettled = coverages.Where(c => !c.IsSettled).ToList();
        long totalRemaining = unsettled.Sum(c => c.RemainingCts);
        // Returning here also keeps the share division below from dividing by zero.
        if (totalRemaining <= 0)
        {
            return cuts;
        }

        long capped = Math.Min(discountCts, totalRemaining);

        // Floor each act's share first (so no cent is ever created by the
        // division), then hand the leftover out from the last unsettled act
        // backwards — as much as each act's own remainder still allows.
        long floored = 0;
        for (int i = 0; i < unsettled.Count; i++)
        {
            // Multiplying in decimal before dividing avoids overflowing long on capped ×
            // remaining. Example: capped 100 over remainders 1, 1 and 1 floors to 33 each. The
            // leftover 1 then goes to the last act, giving 33, 33 and 34.
            long share = (long)Math.Floor((decimal)capped * unsettled[i].RemainingCts / totalRemaining);
            // Zero shares are left out, so the map holds only the acts that actually receive a
            // cut.
            if (share > 0)
            {
                cuts[unsettled[i].Act.ActId] = share;
                floored += share;
            }
        }

        long leftover = capped - floored;
        // Each floored share is at most its act's remainder, and capped is at most the total
        // remaining. The spare capacities therefore always add up to at least the leftover, so
        // this loop places every leftover cent.
        for (int i = unsettled.Count - 1; i >= 0 && leftover > 0; i--)
        {
            int id = unsettled[i].Act.ActId;
            long alreadyCut = cuts.GetValueOrDefault(id);
            long capacity = unsettled[i].RemainingCts - alreadyCut;
            if (capacity <= 0)
            {
                continue;
            }

            long top = Math.Min(leftover, capacity);
            cuts[id] = alreadyCut + top;
            leftover -= top;
        }

        return cuts;
    }

    /// <summary>
    /// Per-plan <c>(Total, Paid)</c> rollup in integer cents: the summed fees and
    /// the summed covered cash of each treatment plan's acts.
    /// </summary>
    /// <remarks>
    /// Keyed by <see cref="BillableAct.TreatmentPlanId"/> — an act without a plan
    /// (<c>TreatmentPlanId == null</c>) is not in this map.
    /// </remarks>
    public static IReadOnlyDictionary<int, (long Total, long Paid)> PerPlanTotals(
        IReadOnlyList<ActCoverage> coverages)
    {
        ArgumentNullException.ThrowIfNull(coverages);
        return coverages
            .Where(c => c.Act.TreatmentPlanId is not null)
            .GroupBy(c => c.Act.TreatmentPlanId!.Value)
            .ToDictionary(g => g.Key, g => (g.Sum(c => c.Act.FeeCts), g.Sum(c => c.CoveredCts)));
    }
}
