using SelvoMex.Services.Payments;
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
        // Une tranche publiée « de 240 001 DA » prend la suite de la précédente (240 000 DA) :
        // les calculateurs taxent depuis la borne basse, le dinar d'écart ne doit pas s'y perdre.
        var bounds = new List<IrgBracketBound>(rows.Count);
        foreach (var b in rows)
        {
            var lower = ReceivableLedger.ToCts(b.LowerBound);
            if (bounds.Count > 0 && bounds[^1].UpperBoundCts is { } top && lower - top == 100)
            {
                lower = top;
            }

            bounds.Add(new IrgBracketBound(lower, b.UpperBound is null ? null : ReceivableLedger.ToCts(b.UpperBound.Value), b.Rate));
        }

        return bounds;
    }
}
