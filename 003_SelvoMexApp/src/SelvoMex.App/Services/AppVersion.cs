using System.Reflection;

namespace SelvoMex.App.Services;

/// <summary>Version courante de l'application, lue dans les metadonnees de l'assembly (RG-M16-022).</summary>
public static class AppVersion
{
    /// <summary>Version informationnelle de l'assembly, sans metadonnee de build ; a defaut,
    /// les trois premiers composants du numero d'assembly.</summary>
    public static string Current { get; } = ReadVersion();

    private static string ReadVersion()
    {
        // Priorite a la version informationnelle injectee au build.
        var assembly = typeof(AppVersion).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            // On retire le metadonnee de build eventuelle ("+abc123").
            var plus = informational.IndexOf('+', StringComparison.Ordinal);
            // plus > 0 keeps the whole string when '+' comes first; for example, "1.4.2+abc123"
            // gives "1.4.2".
            return plus > 0 ? informational[..plus] : informational;
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
