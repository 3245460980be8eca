using SelvoMex.Data;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Fiscal;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Revenues;

/// <summary>
/// Reconstitution du praticien et du taux de TVA d'une consultation encaissée.
///
/// <para>
/// Ces deux valeurs sont <b>reconstituées à la lecture</b> à partir des consultations et
/// des paramètres fiscaux, pas stockées sur le revenu.
/// </para>
/// </summary>
public static class RevenueAttribution
{
    /// <summary>Code du paramètre fiscal portant le taux de TVA sur les actes.</summary>
    private const string VatOnActsCode = "TVA_ACTES";

    /// <summary>
    /// Praticien dont l'acte a été encaissé, ou <c>null</c> si aucune consultation du patient
    /// à cette date, ou si plusieurs praticiens différents y apparaissent.
    /// </summary>
    public static async Task<int?> ResolvePractitionerAsync(
        SelvoMexDbContext db, int patientId, DateOnly date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);

        // Distinct lets several consultations with one practitioner still resolve. Take(2) is
        // enough to tell one practitioner from several.
        var ids = await db.Consultations
            .Where(c => c.PatientId == patientId && c.Date == date)
            .Select(c => c.PractitionerId)
            .Distinct().Take(2).ToListAsync(cancellationToken);
        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>
    /// Taux de TVA applicable à la date ; <c>null</c> si le cabinet n'est pas assujetti ou si
    /// le paramètre est absent.
    /// </summary>
    /// <remarks>
    /// L'assujettissement se lit <b>d'abord</b>, le paramètre seulement derrière lui.
    /// </remarks>
    public static async Task<double?> ResolveVatRateAsync(
        SelvoMexDbContext db, DateOnly date, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(db);
        // A non-liable date returns null even when a rate parameter exists.
        if (!await FiscalProfileLookup.IsVatLiableAsync(db, date, cancellationToken))
        {
            return null;
        }

        // EndDate is inclusive. When periods overlap, the latest StartDate wins. The decimal? cast
        // makes a missing row give null, not 0.
        var rate = await db.TaxParameters
            .Where(p => p.Code == VatOnActsCode && p.StartDate <= date
                     && (p.EndDate == null || p.EndDate >= date))
            .OrderByDescending(p => p.StartDate)
            .Select(p => (decimal?)p.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // The conversion to double can lose decimal precision.
        return rate is { } p ? (double)p : null;
    }
}
