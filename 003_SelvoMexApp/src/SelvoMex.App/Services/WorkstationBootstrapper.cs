using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelvoMex.App.Services;

/// <summary>
/// Prépare le fichier de poste <c>workstation.json</c> (D-07) avant le démarrage de l'hôte : le crée
/// au premier lancement avec un identifiant de poste neuf, le rôle réception et l'adresse du serveur
/// local, puis complète un fichier existant auquel manquerait l'identifiant.
/// </summary>
public static class WorkstationBootstrapper
{
    /// <summary>Nom du fichier de poste dans le dossier local de l'application.</summary>
    public const string FileName = "workstation.json";

    /// <summary>Adresse du serveur proposée au premier lancement.</summary>
    public const string DefaultServerAddress = "http://127.0.0.1:5199";

    /// <summary>
    /// Garantit l'existence du fichier de poste dans <paramref name="localAppDataDirectory"/> et renvoie
    /// son chemin et l'identifiant du poste.
    /// </summary>
    public static (string SettingsPath, Guid WorkstationId) EnsureWorkstationFile(string localAppDataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localAppDataDirectory);
        Directory.CreateDirectory(localAppDataDirectory);
        var path = Path.Combine(localAppDataDirectory, FileName);

        var root = ReadRoot(path);
        var changed = false;

        var workstation = root["Workstation"] as JsonObject;
        if (workstation is null)
        {
            workstation = new JsonObject();
            root["Workstation"] = workstation;
            changed = true;
        }

        if (!Guid.TryParse(workstation["Id"]?.GetValue<string>(), out var workstationId) || workstationId == Guid.Empty)
        {
            workstationId = Guid.NewGuid();
            workstation["Id"] = workstationId.ToString();
            changed = true;
        }

        if (workstation["Role"] is null)
        {
            workstation["Role"] = Domain.Enums.WorkstationRole.Reception.ToString();
            changed = true;
        }

        if (root["Server"] is not JsonObject server)
        {
            server = new JsonObject();
            root["Server"] = server;
            changed = true;
        }

        if (server["BaseUrl"] is null)
        {
            server["BaseUrl"] = DefaultServerAddress;
            changed = true;
        }

        if (changed)
        {
            var staging = path + ".part";
            File.WriteAllText(staging, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(staging, path, overwrite: true);
        }

        return (path, workstationId);
    }

    // Un fichier absent ou qui n'est pas un objet JSON est refait ; un fichier illisible fait echouer le demarrage.
    private static JsonObject ReadRoot(string path)
    {
        if (!File.Exists(path))
        {
            return new JsonObject();
        }

        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}
