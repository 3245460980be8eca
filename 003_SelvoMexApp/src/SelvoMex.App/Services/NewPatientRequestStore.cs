namespace SelvoMex.App.Services;

/// <summary>
/// Memorise temporairement une demande de creation de fiche patient a realiser au prochain affichage
/// de la vue Caisse (RG-M02-005).
/// </summary>
public sealed class NewPatientRequestStore
{
    private readonly System.Threading.Lock _gate = new();
    /// <summary>
    /// A flag, not a counter: several Set calls before a Take yield a single true.
    /// </summary>
    private bool _pending;

    public void Set()
    {
        using (_gate.EnterScope())
        {
            _pending = true;
        }
    }

    /// <summary>
    /// Lit et consomme la demande : retourne <c>true</c> exactement une fois par appel a
    /// <see cref="Set"/>, puis <c>false</c> tant qu'aucun nouvel appel n'est survenu.
    /// </summary>
    public bool Take()
    {
        // Read and clear happen under one lock, so two concurrent Take calls never both get true.
        using (_gate.EnterScope())
        {
            var pending = _pending;
            _pending = false;
            return pending;
        }
    }
}
