using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>
/// Droit d'accès d'un rôle à un module (code « M01 » à « M18 »).
/// </summary>
public class Permission
{
    public int Id { get; set; }
    public UserRole Role { get; set; }

    /// <summary>Code du module, au format <c>Mnn</c>.</summary>
    public string ModuleCode { get; set; } = string.Empty;

    public AccessLevel AccessLevel { get; set; }
}
