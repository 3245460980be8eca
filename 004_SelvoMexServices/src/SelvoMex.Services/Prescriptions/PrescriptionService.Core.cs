using System.Globalization;
using System.Text;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Prescriptions;

/// <summary>
/// Partie principale du service M04 : dépendances, constantes et instantanés
/// d'audit partagés par les autres pièces.
/// </summary>
public sealed partial class PrescriptionService : IPrescriptionService
{
    /// <summary>Taille de page maximale des listes (catalogue, ordonnances).</summary>
    private const int MaxPageSize = 200;

    /// <summary>Code du registre annuel des ordonnances (semé par <c>DbSeeder</c>).</summary>
    private const string PrescriptionSequenceCode = "ORD";

    /// <summary>Préfixe du numéro d'ordonnance : <c>ORD-2026-0001</c>.</summary>
    private const string PrescriptionNumberPrefix = PrescriptionSequenceCode + "-";

    /// <summary>Format du rang annuel dans le numéro.</summary>
    private const string PrescriptionNumberFormat = "D4";

    /// <summary>Séparateurs ramenés à une espace pour la recherche par début de mot.</summary>
    private const string SearchSeparators = "-/.,()+'";

    private const string CreateAction = "Create";
    private const string UpdateAction = "Update";

    /// <summary>Allergie confirmée par le prescripteur malgré l'alerte bloquante (RG-08-10).</summary>
    private const string AllergyOverrideAction = "AllergyOverride";

    private readonly SelvoMexDbContext _db;
    private readonly IClock _clock;
    private readonly ILogger<PrescriptionService> _logger;

    /// <summary>Crée le service.</summary>
    public PrescriptionService(SelvoMexDbContext db, IClock clock, ILogger<PrescriptionService> logger)
    {
        _db = db;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Minuscules sans accents ni espaces de bord, pour rapprocher DCI, dosages et libellés.</summary>
    private static string NormalizeForMatching(string value)
    {
        var decomposed = value.Trim().Normalize(NormalizationForm.FormD);
        var result = new StringBuilder(decomposed.Length);

        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                result.Append(char.ToLowerInvariant(character));
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Motif ILIKE « chaque mot saisi commence un mot » (<c>% amox% 500%</c>), à comparer à
    /// <see cref="ApplyWordPrefixFilter"/>.
    /// </summary>
    private static string BuildWordPrefixPattern(string query)
    {
        var words = CanonicalizeSeparators(query)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return "% " + string.Join("% ", words.Select(EscapeLikePattern)) + "%";
    }

    /// <summary>Ligne d'ordonnance figée pour l'audit.</summary>
    private sealed record PrescriptionLineSnapshot(
        int? MedicationId,
        string? FreeText,
        string? Dosage,
        int? DurationDays,
        int DisplayOrder);

    /// <summary>Règle de dose figée pour l'audit.</summary>
    private sealed record DoseRuleSnapshot(
        double ConcentrationMgPerMl,
        double MinWeightKg,
        double MaxWeightKg,
        double MgPerKgPerDayMin,
        double MgPerKgPerDayMax,
        int DosesPerDay,
        double? MaxMgPerDay,
        string? Notes,
        bool IsActive);

    /// <summary>Allergie confirmée, tracée dans l'audit.</summary>
    private sealed record AllergyOverrideSnapshot(
        int? MedicationId,
        string? MedicationLabel,
        int? MedicalHistoryId,
        string? MedicalHistoryLabel);
}
