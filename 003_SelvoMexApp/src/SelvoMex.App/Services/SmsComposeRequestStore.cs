namespace SelvoMex.App.Services;

/// <summary>
/// Mémorise temporairement une demande de rédaction de SMS (patient, modèle) lancée depuis un autre
/// module, consommée par la page SMS à son prochain affichage.
/// </summary>
public sealed class SmsComposeRequestStore
{
    private readonly System.Threading.Lock _gate = new();
    private (int PatientId, string? TemplateCode)? _pending;

    /// <summary>Enregistre la demande, en remplaçant toute demande non consommée.</summary>
    public void Set(int patientId, string? templateCode)
    {
        using (_gate.EnterScope())
        {
            _pending = (patientId, templateCode);
        }
    }

    /// <summary>
    /// Lit et consomme la demande : la retourne exactement une fois par appel à <see cref="Set"/>,
    /// puis <c>null</c> tant qu'aucun nouvel appel n'est survenu.
    /// </summary>
    public (int PatientId, string? TemplateCode)? Take()
    {
        using (_gate.EnterScope())
        {
            var pending = _pending;
            _pending = null;
            return pending;
        }
    }
}
