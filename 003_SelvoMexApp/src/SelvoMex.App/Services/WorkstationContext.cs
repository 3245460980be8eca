using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Configuration;

namespace SelvoMex.App.Services;

/// <summary>
/// Identité du poste lue dans le fichier de poste (section <c>Workstation</c>) : son identifiant,
/// envoyé à la connexion et porté par les événements temps réel, et son rôle.
/// </summary>
public sealed class WorkstationContext
{
    public WorkstationContext(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        Id = Guid.TryParse(configuration["Workstation:Id"], out var id) ? id : Guid.Empty;
        Role = Enum.TryParse<WorkstationRole>(configuration["Workstation:Role"], ignoreCase: true, out var role)
               && Enum.IsDefined(role)
            ? role
            : WorkstationRole.Reception;
    }

    /// <summary>Identifiant du poste ; <see cref="Guid.Empty"/> si le fichier n'en porte pas.</summary>
    public Guid Id { get; }

    /// <summary>Rôle du poste.</summary>
    public WorkstationRole Role { get; }

    /// <summary>Vrai pour le poste d'accueil.</summary>
    public bool IsReception => Role == WorkstationRole.Reception;
}
