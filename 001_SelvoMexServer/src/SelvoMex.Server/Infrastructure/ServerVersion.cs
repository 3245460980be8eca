using System.Reflection;

namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// Version reelle du serveur, lue depuis les attributs de l'assembly.
/// </summary>
public static class ServerVersion
{
    /// <summary>Version exposee, lue depuis l'attribut d'informations de l'assembly.</summary>
    public static string Current { get; } =
        typeof(ServerVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(ServerVersion).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";
}
