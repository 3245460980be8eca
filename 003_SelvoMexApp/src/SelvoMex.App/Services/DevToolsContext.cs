using Microsoft.Extensions.Configuration;

namespace SelvoMex.App.Services;

/// <summary>
/// Expose les options d'auxiliaire de developpement lues depuis la configuration
/// (section <c>DevTools</c> de <c>appsettings.json</c>). Vide par defaut.
/// </summary>
public sealed class DevToolsContext
{
    public DevToolsContext(IConfiguration configuration)
    {
        // Missing keys yield empty strings, so neither property is ever null.
        AutoFillUsername = configuration["DevTools:AutoFillUsername"] ?? string.Empty;
        AutoFillPassword = configuration["DevTools:AutoFillPassword"] ?? string.Empty;
    }

    /// <summary>
    /// Availability depends only on the username; an empty password still counts as configured.
    /// </summary>
    public string AutoFillUsername { get; }
    public string AutoFillPassword { get; }

    /// <summary>
    /// Vrai si un preremplissage a ete configure.
    /// </summary>
    public bool IsAutoFillAvailable => AutoFillUsername.Length > 0;
}
