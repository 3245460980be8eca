namespace SelvoMex.Domain.Reports;

/// <summary>
/// Règles de période des rapports : contrôle d'une période saisie, périodes prédéfinies,
/// découpage en tranches (jour, mois, trimestre) et période précédente de même durée.
/// </summary>
public static class ReportPeriod
{
    /// <summary>
    /// Code d'erreur d'une période invalide (<see cref="ReportErrorCodes.PeriodInverted"/> si
    /// elle finit avant de commencer), ou <see langword="null"/> si elle est acceptée.
    /// </summary>
    public static string? Validate(DateOnly from, DateOnly to) =>
        to < from ? ReportErrorCodes.PeriodInverted : null;

    /// <summary>Bornes (incluses) d'une période prédéfinie, relativement à <paramref name="today"/>.</summary>
    public static (DateOnly From, DateOnly To) Resolve(ReportPeriodPreset preset, DateOnly today)
    {
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var quarterStart = new DateOnly(today.Year, ((today.Month - 1) / 3 * 3) + 1, 1);
        var yearStart = new DateOnly(today.Year, 1, 1);

        return preset switch
        {
            ReportPeriodPreset.LastSevenDays => (today.AddDays(-6), today),
            ReportPeriodPreset.CurrentMonth => (monthStart, monthStart.AddMonths(1).AddDays(-1)),
            ReportPeriodPreset.PreviousMonth => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            ReportPeriodPreset.CurrentQuarter => (quarterStart, quarterStart.AddMonths(3).AddDays(-1)),
            ReportPeriodPreset.CurrentYear => (yearStart, yearStart.AddYears(1).AddDays(-1)),
            _ => (today, today)
        };
    }

    /// <summary>
    /// Découpe la période en tranches consécutives de la granularité demandée ; la première
    /// et la dernière tranche sont bornées par la période.
    /// </summary>
    public static IReadOnlyList<(DateOnly From, DateOnly To)> Split(DateOnly from, DateOnly to, ReportGranularity granularity)
    {
        var buckets = new List<(DateOnly From, DateOnly To)>();
        var start = from;
        while (start <= to)
        {
            var end = granularity switch
            {
                ReportGranularity.Month => new DateOnly(start.Year, start.Month, 1).AddMonths(1).AddDays(-1),
                ReportGranularity.Quarter => new DateOnly(start.Year, ((start.Month - 1) / 3 * 3) + 1, 1).AddMonths(3).AddDays(-1),
                _ => start
            };

            if (end > to)
            {
                end = to;
            }

            buckets.Add((start, end));
            start = end.AddDays(1);
        }

        return buckets;
    }

    /// <summary>Période de même durée qui se termine la veille de <paramref name="from"/>.</summary>
    public static (DateOnly From, DateOnly To) Previous(DateOnly from, DateOnly to)
    {
        var previousTo = from.AddDays(-1);
        return (previousTo.AddDays(from.DayNumber - to.DayNumber), previousTo);
    }

    /// <summary>
    /// Libellé d'une tranche d'après son premier jour : jj/MM par jour, MM/aaaa par mois,
    /// T1/aaaa à T4/aaaa par trimestre.
    /// </summary>
    public static string FormatBucket(DateOnly from, ReportGranularity granularity) => granularity switch
    {
        ReportGranularity.Month => from.ToString("MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
        ReportGranularity.Quarter => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"T{((from.Month - 1) / 3) + 1}/{from.Year}"),
        _ => from.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture)
    };
}
