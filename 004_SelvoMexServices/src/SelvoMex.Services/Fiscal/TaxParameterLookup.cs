using System.Text;
using SelvoMex.Data;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Domain.Clinical;

namespace SelvoMex.Services.Fiscal;

/// <summary>Une valeur fiscale versionnée (<c>tax_parameters</c>) typée par son unité – récupérée par génération, jamais codée en dur.</summary>
/// <param name="Code">Code stable du paramètre (ex. <c>vat_rates</c>, <c>chf_threshold</c>).</param>
/// <param name="Value">Valeur numérique du paramètre : un pourcentage (0–1), une somme monétaire en centimes ou un entier de codes choix – selon <paramref name="Unit"/>.</param>
/// <param name="Unit">Unité de la valeur ; <see cref="AsPercent"/>, <see cref="AsAmountCts"/> et <see cref="AsCount"/> y garantissent la lecture du bon type.</param>
public readonly record struct TaxParameterValue(string Code, decimal Value, TaxParameterUnit Unit)
{
    /// <summary>Pourcentage fraction (0,081 pour 8,1 %) ; lève si <see cref="Unit"/> n'est pas <see cref="TaxParameterUnit.Percent"/>.</summary>
    public decimal AsPercent => Unit == TaxParameterUnit.Percent
        ? Value
        : throw new InvalidOperationException($"Le paramètre fiscal « {Code} » n'est pas un pourcentage (unité {Unit}).");

    /// <summary>Montant en centimes (FR-008) ; lève si <see cref="Unit"/> n'est pas <see cref="TaxParameterUnit.Amount"/>.</summary>
    public long AsAmountCts => Unit == TaxParameterUnit.Amount
        ? (long)decimal.Round(Value * MoneyFormat.CentimesPerDinar, MidpointRounding.AwayFromZero)
        : throw new InvalidOperationException($"Le paramètre fiscal « {Code} » n'est pas un montant (unité {Unit}).");

    /// <summary>Entier métier (code choix, ex. <c>settlement.amo_recipient</c> → type de bénéficiaire AMO, décision 16) ; lève si <see cref="Unit"/> n'est pas <see cref="TaxParameterUnit.Count"/>.</summary>
    public int AsCount => Unit == TaxParameterUnit.Count
        ? (int)decimal.Round(Value, MidpointRounding.AwayFromZero)
        : throw new InvalidOperationException($"Le paramètre fiscal « {Code} » n'est pas un entier de choix (unité {Unit}).");

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Code = ").Append(Code);
        builder.Append(", Value = ").Append(Value);
        builder.Append(", Unit = ").Append(Unit);
        return true;
    }
}

/// <summary>
/// Résolution des paramètres fiscaux nationaux pour une date – la brique commune des générateurs<br/>
/// CA (TVA 928 A.1 / 928 B.1-B.3 / 928 Z.1-Z.4 / 928 Z.7-Z.8 / 928 B.7) et PCH (927 E<sup>1</sup>/E<sup>2</sup>/E<sup>5</sup>).<br/>
/// Décision 7 : le paramètre applicable est la version courante dont la période de validité couvre la date de référence.
/// Récupéré, jamais codé en dur (Constitution IV) ; règle unique pour CA et PCH – aucune copie dans les dispositifs (décision 6).
/// </summary>
public static class TaxParameterLookup
{
    /// <summary>
    /// Versions courantes (les plus récentes couvrant <paramref name="on"/>) des paramètres demandés. Code absent de la<br/>
    /// réponse = aucune version en vigueur à la date (à l'appelant : ignorer la ligne ou signaler<br/>
    /// « paramètre fiscal « {code} » non défini pour {on} », décision 7). Valeurs nulles incluses
    /// (<see cref="TaxParameterValue.Value"/> nul).
    /// </summary>
    /// <param name="db">Contexte EF Core des bases d'état.</param>
    /// <param name="on">Date de référence : la version courante couvre <c>start_date &lt;= on AND (end_date is null OR end_date &gt;= on)</c>.</param>
    /// <param name="codes">Codes demandés (ex. <c>vat_rates</c>, <c>chf_threshold</c>, <c>pch_community:2026:TT</c>) ; dédupliqués.</param>
    /// <param name="cancellationToken">Jeton d'annulation de la requête.</param>
    /// <returns>Code → valeur pour chaque code ayant une version en vigueur à la date ; les autres codes sont absents.</returns>
    public static async Task<IReadOnlyDictionary<string, TaxParameterValue>> ResolveAsync(
        SelvoMexDbContext db, DateOnly on, IReadOnlyCollection<string> codes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(codes);

        // Versions couvrant la date : la plus récente gagne (tri déterministe start desc, id desc).
        var rows = await db.TaxParameters
            .AsNoTracking()
            .Where(p => codes.Contains(p.Code) && p.StartDate <= on && (p.EndDate == null || p.EndDate >= on))
            .OrderByDescending(p => p.StartDate).ThenByDescending(p => p.Id)
            .Select(p => new { p.Code, p.Value, p.Unit })
            .ToListAsync(cancellationToken);
        var resolved = new Dictionary<string, TaxParameterValue>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            resolved.TryAdd(row.Code, new TaxParameterValue(row.Code, row.Value, row.Unit));
        }
        return resolved;
    }

    /// <summary>
    /// Premier code obligatoire absent de <paramref name="resolved"/> (<c>null</c> si tous présents), en parcourant <paramref name="required"/> dans l'ordre fourni – l'appelant porte ainsi « paramètre fiscal « code » non défini pour {date} » (FR-018).
    /// </summary>
    public static string? FirstMissing(IReadOnlyDictionary<string, TaxParameterValue> resolved, IEnumerable<string> required)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(required);

        foreach (var code in required)
        {
            if (!resolved.ContainsKey(code))
            {
                return code;
            }
        }
        return null;
    }
}
