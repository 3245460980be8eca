using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Domain.Fiscal;

namespace SelvoMex.Services.Fiscal;

/// <summary>Barème IRG annuel en vigueur à une date, en centimes, tranches dans l'ordre croissant.</summary>
public static class IrgBracketLookup
{
    /// <summary>Code signalé quand aucun barème annuel ne couvre la date.</summary>
    public const string MissingScaleCode = "IRG_BAREME";

    /// <summary>Les tranches dont la période couvre <paramref name="on"/> ; vide si aucune.</summary>
    public static async Task<IReadOnlyList<IrgBracketBound>> LoadAsync(
        SelvoMexDbContext db, DateOnly on, CancellationToken cancellationToken)
    {
        var rows = await db.IrgBrackets.AsNoTracking()
            .Where(b => b.StartDate <= on && (b.EndDate == null || b.EndDate >= on))
            .OrderBy(b => b.LowerBound)
            .ToListAsync(cancellationToken);
        return [.. rows.Select(b => new IrgBracketBound(
            FiscalAmounts.ToCts(b.LowerBound),
            b.UpperBound is null ? null : FiscalAmounts.ToCts(b.UpperBound.Value),
            b.Rate))];
    }
}
