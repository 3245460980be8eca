using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelvoMex.Data;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Fiscal;

/// <summary>Lookup of the <see cref="FiscalProfile"/> row effective on a given date. Yields
/// no rows when no profile has an <see cref="FiscalProfile.EffectiveFrom"/> on or before
/// that date, so callers degrade gracefully to non-VAT-liable behaviour.</summary>
public static class FiscalProfileLookup
{
    /// <summary>
    /// The query is left unexecuted so callers take its first row; in IsVatLiableAsync an empty
    /// result reads as false through the bool default.
    /// </summary>
    public static IQueryable<FiscalProfile> EffectiveAt(SelvoMexDbContext db, DateOnly date)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The latest EffectiveFrom comes first, and the higher Id breaks ties between profiles
        // sharing a date, so the first row is deterministic.
        return db.FiscalProfiles
            .Where(p => p.EffectiveFrom <= date)
            .OrderByDescending(p => p.EffectiveFrom)
            .ThenByDescending(p => p.Id);
    }

    /// <summary>True only when the selected fiscal profile is RETA and explicitly VAT-liable.</summary>
    public static Task<bool> IsVatLiableAsync(SelvoMexDbContext db, DateOnly date, CancellationToken cancellationToken = default) =>
        EffectiveAt(db, date).AsNoTracking()
            .Select(p => p.Regime == TaxRegime.Real && p.IsVatLiable)
            .FirstOrDefaultAsync(cancellationToken);
}
