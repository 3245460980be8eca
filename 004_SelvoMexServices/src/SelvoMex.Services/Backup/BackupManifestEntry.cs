namespace SelvoMex.Services.Backup;

/// <summary>Entree du manifeste d'archive : chemin dans l'archive, taille et empreinte SHA-256 (hexa).</summary>
public sealed record BackupManifestEntry(string Path, long SizeBytes, string Sha256);
