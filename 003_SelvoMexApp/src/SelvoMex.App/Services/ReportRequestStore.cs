using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Reports;

namespace SelvoMex.App.Services;

/// <summary>
/// Memorise temporairement une demande de chargement d'un rapport pre-selectionne (RG-M15-001),
/// consommee par la vue au prochain affichage.
/// </summary>
public sealed class ReportRequestStore
{
    private readonly System.Threading.Lock _gate = new();
    private (ReportCode Code, ActCategory? Category)? _pending;

    /// <summary>
    /// A later Set replaces an unconsumed request; only the latest one is delivered.
    /// </summary>
    public void Set(ReportCode code, ActCategory? category)
    {
        using (_gate.EnterScope())
        {
            _pending = (code, category);
        }
    }

    /// <summary>
    /// Lit et consomme la demande : retourne la pre-selection exactement une fois par appel a
    /// <see cref="Set"/>, puis <c>null</c> tant qu'aucun nouvel appel n'est survenu.
    /// </summary>
    public (ReportCode Code, ActCategory? Category)? Take()
    {
        // Read and clear happen under one lock, so the request reaches one caller only. A null
        // Category is still a request; only the outer null means none.
        using (_gate.EnterScope())
        {
            var pending = _pending;
            _pending = null;
            return pending;
        }
    }
}
