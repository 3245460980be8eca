using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Backups;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Backup;

/// <summary>
/// Orchestration de la sauvegarde chiffree M17. Execute en serie (ADR-019 §5) sous verrou
/// d'instance (<see cref="BackupLock"/>), trace chaque execution dans <c>Backup</c>, prend un
/// vidage de la base (<see cref="IDbSnapshotProvider"/>) et releve la derniere migration appliquee,
/// emballe le vidage, l'arborescence Storage et le manifeste dans une archive intermediaire,
/// chiffre cette archive, relit l'archive chiffree pour en verifier l'integrite, l'ecrit dans le
/// repertoire local (RG-M17-008) et la copie dans la destination externe (RG-M17-009), puis
/// delegue la retention a <see cref="BackupRotation"/>.
///
/// Une <c>DbContext</c> n'est pas thread-safe : toutes les ecritures de l'execution partagent le
/// meme <see cref="SelvoMexDbContext"/> injecte. L'enregistrement d'ouverture est persiste avant
/// les controles longs afin que l'etat ≪ En cours ≫ soit visible pendant l'execution.
/// </summary>
public sealed partial class BackupService : IBackupService
{
    /// <summary>Nom de l'entree du vidage dans l'archive (RG-M17-002).</summary>
    private const string DumpEntryName = "db.dump";

    /// <summary>Nom de l'entree du manifeste dans l'archive (RG-M17-002).</summary>
    private const string ManifestEntryName = "manifest.json";

    /// <summary>Prefixe des entrees de l'arborescence Storage.</summary>
    private const string StorageEntryPrefix = "Storage/";

    /// <summary>Suffixe des fichiers temporaires Storage : jamais inclus dans l'archive.</summary>
    private const string TemporaryFileSuffix = ".tmp";

    /// <summary>Prefixe du nom de fichier d'archive (RG-M17-007).</summary>
    private const string ArchiveFilePrefix = "SelvoMex-";

    /// <summary>Extension exclusive des archives de sauvegarde (RG-M17-016).</summary>
    private const string ArchiveExtension = ".fcbak";

    /// <summary>Format du substitut horaire du nom d'archive (RG-M17-007).</summary>
    private const string ArchiveTimestampFormat = "yyyy-MM-dd-HHmm";

    /// <summary>Sous-repertoire de travail (<c>...\Backups\.tmp</c>, exclu de la rotation, RG-M17-011).</summary>
    private const string WorkSubdirectory = ".tmp";

    /// <summary>Longueur maximale du message d'erreur archive (table 3.1 : <c>nvarchar(2000)</c>).</summary>
    private const int MaxErrorMessageLength = 2000;

    /// <summary>Limite maximale de l'historique administrateur.</summary>
    private const int MaxHistoryLimit = 200;

    // CA1869 : cree une fois pour toutes les serialisations de manifestes.
    private static readonly JsonSerializerOptions ManifestJsonOptions =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly SelvoMexDbContext _db;
    private readonly IDbSnapshotProvider _snapshotProvider;
    private readonly BackupLock _backupLock;
    private readonly BackupOptions _options;
    private readonly IClock _clock;
    private readonly ILogger<BackupService> _logger;

    /// <summary>
    /// Cree le service avec ses dependances injectees (Constitution VI-bis points 4 et 6) : la
    /// session de sauvegarde, la source du vidage de la base, le verrou d'instance, la
    /// configuration, l'horloge et la journalisation structuree.
    /// </summary>
    public BackupService(
        SelvoMexDbContext db,
        IDbSnapshotProvider snapshotProvider,
        BackupLock backupLock,
        BackupOptions options,
        IClock clock,
        ILogger<BackupService> logger)
    {
        _db = db;
        _snapshotProvider = snapshotProvider;
        _backupLock = backupLock;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<BackupRunResult> RunBackupAsync(
        BackupTrigger trigger,
        CancellationToken cancellationToken = default)
    {
        // The lock is taken before the try block, so Release in finally runs only when this call
        // holds the lock. A refused call returns without touching the database.
        if (!_backupLock.TryAcquire())
        {
            LogBackupRefusedConcurrent(trigger);
            return BackupRunResult.AlreadyRunning;
        }

        try
        {
            // RG-M17-004 : les declenchements Login et Exit sautent lorsqu'une sauvegarde
            // Success=1 a deja ete faite le jour local (fuseau du poste, ADR-019 §8).
            if (trigger is BackupTrigger.Login or BackupTrigger.Exit && await HasSuccessfulBackupTodayAsync(cancellationToken))
            {
                LogTriggerSkipped(trigger);
                return BackupRunResult.Skipped;
            }

            Domain.Entities.Backup backup = await ExecuteAsync(trigger, cancellationToken);
            return new BackupRunResult(BackupRunOutcome.Completed, backup);
        }
        finally
        {
            _backupLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BackupDto>> GetHistoryAsync(
        int limit,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range limits are clamped rather than rejected. A limit of 0 or -5 gives 1, and
        // 500 gives 200.
        int clampedLimit = Math.Clamp(limit, 1, MaxHistoryLimit);
        // Id breaks ties between equal start times, so the order is the same across calls.
        List<BackupDto> backups = await _db.Backups
            .OrderByDescending(b => b.StartedAtUtc)
            .ThenByDescending(b => b.Id)
            .Take(clampedLimit)
            // Projection : aucune entite suivie par le contexte.
            .Select(b => new BackupDto(
                b.Id,
                b.StartedAtUtc,
                b.FinishedAtUtc,
                b.Success,
                b.TriggeredBy,
                b.LocalPath,
                b.ExternalPath,
                b.SizeBytes,
                b.ErrorMessage))
            .ToListAsync(cancellationToken);
        return backups;
    }

    /// <summary>
    /// Calcule la plage UTC <c>[debut, fin[</c> du jour local <paramref name="localDay"/>
    /// (RG-M17-004, ADR-019 §8). Methode statique pure — aucun etat lie a la session —
    /// la rendant testable sans base.
    /// </summary>
    public static (DateTime StartUtc, DateTime EndUtc) GetLocalDayUtcRange(DateOnly localDay)
    {
        // The Unspecified kind makes ConvertTimeToUtc read the value in the given zone. At a local
        // offset of +02:00, the day maps to [previous day 22:00 UTC, 22:00 UTC[. On a
        // daylight-saving change day the range spans 23 or 25 hours, and if local midnight falls
        // in a skipped hour, ConvertTimeToUtc throws ArgumentException.
        DateTime startLocal = localDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        DateTime endLocal = localDay.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return (
            TimeZoneInfo.ConvertTimeToUtc(startLocal, TimeZoneInfo.Local),
            TimeZoneInfo.ConvertTimeToUtc(endLocal, TimeZoneInfo.Local));
    }

    /// <summary>
    /// Verifie s'il existe une sauvegarde <c>Success=1</c> pour le jour local courant
    /// (RG-M17-004).
    /// </summary>
    private async Task<bool> HasSuccessfulBackupTodayAsync(CancellationToken cancellationToken)
    {
        DateOnly today = _clock.Today;
        var (dayStartUtc, dayEndUtc) = GetLocalDayUtcRange(today);
        // Only StartedAtUtc is compared, so a backup started before local midnight and finished
        // after it counts for the earlier day.
        return await _db.Backups.AnyAsync(
            b => b.Success && b.StartedAtUtc >= dayStartUtc && b.StartedAtUtc < dayEndUtc,
            cancellationToken);
    }

    /// <summary>
    /// Corps d'une sauvegarde effective (RG-M17-001 a 003, 007 a 012) : ouvre une ligne
    /// <c>Backup</c> persistee d'emblee, effectue la sauvegarde dans un repertoire
    /// temporaire, cloture la ligne en <c>Success=1</c>/<c>FinishedAtUtc</c>, rotationne les
    /// archives une fois l'enregistrement traite et nettoie le repertoire temporaire dans un bloc
    /// <c>finally</c>. Sur echec, renseigne <c>ErrorMessage</c> (RG-M17-003), trace l'erreur et
    /// termine la ligne en <c>Success=0</c>.
    /// </summary>
    private async Task<Domain.Entities.Backup> ExecuteAsync(BackupTrigger trigger, CancellationToken cancellationToken)
    {
        var backup = new Domain.Entities.Backup
        {
            StartedAtUtc = _clock.UtcNow,
            TriggeredBy = trigger,
            Success = false,
        };
        _db.Backups.Add(backup);
        // This save happens before the try block. If it throws, the exception leaves the method
        // with no row written and no work directory created yet.
        await _db.SaveChangesAsync(cancellationToken);

        // RG-M17-011 : repertoire de travail, cree a la volee (sous .tmp).
        string workDirectory = Path.Combine(_options.LocalDirectory, WorkSubdirectory, Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(_options.LocalDirectory);
            // Created here so the Storage enumeration does not throw DirectoryNotFoundException on
            // a first run with no Storage folder.
            Directory.CreateDirectory(_options.StorageDirectory);
            Directory.CreateDirectory(workDirectory);

            string dumpFile = Path.Combine(workDirectory, DumpEntryName);
            DbSnapshotInfo snapshot = await _snapshotProvider.TakeSnapshotAsync(dumpFile, cancellationToken);
            // This is null when no migration has been applied, and the manifest then carries a
            // null schema version.
            string? schemaVersion = (await _db.Database.GetAppliedMigrationsAsync(cancellationToken)).LastOrDefault();

            string zipFile = Path.Combine(workDirectory, "backup.zip");
            BackupManifest manifest = await CreateClearArchiveAsync(
                zipFile, dumpFile, schemaVersion, snapshot.ToolVersion, cancellationToken);

            // The name has minute precision, so two runs started in the same local minute get the
            // same name. For example, runs at 14:05:10 and 14:05:50 both end in "-1405.fcbak", and
            // the later move overwrites the earlier archive.
            string archiveName = ArchiveFilePrefix + _clock.LocalNow.ToString(ArchiveTimestampFormat, System.Globalization.CultureInfo.InvariantCulture) + ArchiveExtension;
            string archivePath = Path.Combine(_options.LocalDirectory, archiveName);
            string encryptedFile = Path.Combine(workDirectory, archiveName);

            // This block closes both streams before verification reopens the encrypted file, so
            // verification reads the complete, flushed output.
            await using (FileStream plainStream = File.OpenRead(zipFile))
            {
                await using FileStream encryptedStream = File.Create(encryptedFile);
                await BackupArchiveCrypto.EncryptAsync(
                    plainStream, encryptedStream, _options.Passphrase, cancellationToken);
            }

            // RG-M17-015 : controle d'integrite en relisant l'archive produite.
            await VerifyArchiveAsync(encryptedFile, manifest, workDirectory, cancellationToken);
            // Verification runs on the file still in the work directory, so a failed check throws
            // before this move and no unchecked archive ever reaches the local directory. The work
            // copy is then removed by the finally block. The work directory sits under
            // LocalDirectory, so the move stays inside that tree.
            File.Move(encryptedFile, archivePath, overwrite: true);

            long archiveLength = new FileInfo(archivePath).Length;
            backup.LocalPath = archivePath;
            // SizeBytes holds an int. An archive above int.MaxValue bytes (about 2 GiB) is
            // recorded as int.MaxValue, while the success log still reports the full length.
            backup.SizeBytes = (int)Math.Min(archiveLength, int.MaxValue);
            // This hash covers the encrypted archive file, not the clear entries described by the
            // manifest.
            backup.Sha256 = await ComputeSha256Async(archivePath, cancellationToken);
            // Success is set before the external copy because that copy turns I/O failures into
            // null instead of throwing. The local archive alone counts as a successful backup.
            backup.Success = true;
            backup.ExternalPath = await CopyToExternalAsync(archivePath, archiveName, archiveLength, cancellationToken);
            backup.FinishedAtUtc = _clock.UtcNow;
            await _db.SaveChangesAsync(cancellationToken);

            // Rotation runs only after the success row is saved, so old archives are deleted only
            // once the new one is recorded. The external directory is rotated only when the copy
            // returned a path.
            RotateArchives(_options.LocalDirectory);
            if (backup.ExternalPath is not null)
            {
                RotateArchives(Path.GetDirectoryName(backup.ExternalPath));
            }

            LogBackupSucceeded(backup.Id, archiveLength);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // RG-M17-003 : la ligne Backup distingue toujours l'echec de la reussite.
            backup.Success = false;
            // OperationCanceledException is left to propagate. A cancelled run keeps Success=false
            // with no FinishedAtUtc and no ErrorMessage, and the finally block still removes the
            // work directory.
            backup.FinishedAtUtc = _clock.UtcNow;
            // The first 2000 characters are kept. A 2500-character message is stored as its first
            // 2000.
            backup.ErrorMessage = exception.Message.Length > MaxErrorMessageLength
                ? exception.Message[..MaxErrorMessageLength]
                : exception.Message;
            // CancellationToken.None ensures the failure row is still written if the caller's
            // token has been cancelled in the meantime.
            await _db.SaveChangesAsync(CancellationToken.None);
            LogBackupFailed(exception, backup.Id);
        }
        finally
        {
            // This runs for success, failure and cancellation alike.
            TryDeleteDirectory(workDirectory);
        }

        return backup;
    }

    /// <summary>
    /// Ecrit l'archive intermediaire non chiffree : le vidage de base, les fichiers Storage
    /// (hors fichiers temporaires, dans l'ordre des chemins) puis le manifeste qui les
    /// decrit (RG-M17-002). Un fichier Storage illisible est saute et journalise.
    /// </summary>
    private async Task<BackupManifest> CreateClearArchiveAsync(
        string zipFile,
        string dumpFile,
        string? schemaVersion,
        string pgDumpVersion,
        CancellationToken cancellationToken)
    {
        var entries = new List<BackupManifestEntry>();
        BackupManifest manifest;

        // Disposing the archive writes the zip central directory. zipFile can only be read as a
        // zip once this block ends, which is why the manifest is written inside it.
        using (ZipArchive archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
        {
            // Each entry stream is disposed inside AddFileEntryAsync before the next CreateEntry,
            // because in Create mode a ZipArchive allows only one open entry at a time.
            entries.Add(await AddFileEntryAsync(
                archive, dumpFile, DumpEntryName, CompressionLevel.NoCompression, cancellationToken));

            // The suffix filter ignores case, so "a.TMP" is excluded too. Sorting with the same
            // comparer keeps the entry order the same between runs.
            IEnumerable<string> storageFiles = Directory
                .EnumerateFiles(_options.StorageDirectory, "*", SearchOption.AllDirectories)
                .Where(f => !f.EndsWith(TemporaryFileSuffix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

            foreach (string file in storageFiles)
            {
                // Zip entry names use '/', and VerifyArchiveAsync looks entries up by this same
                // name. A relative path of docs\a.pdf becomes "Storage/docs/a.pdf".
                string entryName = StorageEntryPrefix + Path.GetRelativePath(_options.StorageDirectory, file)
                    .Replace('\\', '/');
                try
                {
                    entries.Add(await AddFileEntryAsync(
                        archive, file, entryName, CompressionLevel.Optimal, cancellationToken));
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                {
                    // A file deleted or locked after enumeration is skipped here
                    // (FileNotFoundException is an IOException). Any other exception aborts the
                    // whole backup.
                    LogFileSkipped(entryName, exception.Message);
                }
            }

            // The manifest lists only the entries actually written, so VerifyArchiveAsync neither
            // records nor expects a skipped Storage file. The manifest entry is not in its own
            // list and is never hash-checked.
            manifest = new BackupManifest(_clock.UtcNow, schemaVersion, pgDumpVersion, entries);
            ZipArchiveEntry manifestZipEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
            await using Stream manifestStream = manifestZipEntry.Open();
            await JsonSerializer.SerializeAsync(manifestStream, manifest, ManifestJsonOptions, cancellationToken);
        }

        return manifest;
    }

    /// <summary>
    /// Ajoute un fichier a l'archive et retourne son entree de manifeste (chemin, taille,
    /// empreinte SHA-256).
    /// </summary>
    private static async Task<BackupManifestEntry> AddFileEntryAsync(
        ZipArchive archive,
        string sourceFile,
        string entryName,
        CompressionLevel compressionLevel,
        CancellationToken cancellationToken)
    {
        // The hash and the copy read the source file separately. If the file changes between the
        // two reads, the stored bytes no longer match the manifest hash and VerifyArchiveAsync
        // rejects the archive.
        string sha256 = await ComputeSha256Async(sourceFile, cancellationToken);
        long sizeBytes = new FileInfo(sourceFile).Length;
        ZipArchiveEntry zipEntry = archive.CreateEntry(entryName, compressionLevel);
        await using Stream entryStream = zipEntry.Open();
        await using FileStream sourceStream = File.OpenRead(sourceFile);
        await sourceStream.CopyToAsync(entryStream, cancellationToken);
        return new BackupManifestEntry(entryName, sizeBytes, sha256);
    }

    /// <summary>
    /// Dechiffre l'archive produite avec la passphrase reelle dans le repertoire de travail puis
    /// verifie la presence et l'empreinte SHA-256 de chaque entree du manifeste (RG-M17-015).
    /// </summary>
    private async Task VerifyArchiveAsync(
        string archivePath,
        BackupManifest manifest,
        string workDirectory,
        CancellationToken cancellationToken)
    {
        string verificationZip = Path.Combine(workDirectory, "verify.zip");
        await using (FileStream encryptedStream = File.OpenRead(archivePath))
        {
            await using FileStream plainStream = File.Create(verificationZip);
            await BackupArchiveCrypto.DecryptAsync(encryptedStream, plainStream, _options.Passphrase, cancellationToken);
        }

        using ZipArchive verifyZip = ZipFile.OpenRead(verificationZip);
        foreach (BackupManifestEntry expected in manifest.Entries)
        {
            ZipArchiveEntry entry = verifyZip.GetEntry(expected.Path)
                ?? throw new InvalidOperationException($"Controle d'integrite echoue : entree absente de l'archive ({expected.Path}).");

            await using Stream entryStream = entry.Open();
            byte[] actualHash = await SHA256.HashDataAsync(entryStream, cancellationToken);
            // The comparison ignores case. The computed side comes from Convert.ToHexString, which
            // emits uppercase.
            if (!string.Equals(
                    Convert.ToHexString(actualHash),
                    expected.Sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Controle SHA-256 echoue pour l'entree {expected.Path}.");
            }
        }
    }

    /// <summary>
    /// Recopie l'archive chiffree nommee a l'identique dans la destination externe (RG-M17-006,
    /// RG-M17-009, RG-M17-017). Destination absente, retiree ou trop petite : retourne <c>null</c>
    /// (ERR-M17-01, RG-M17-018) ; les echecs I/O sont rattrapes — la sauvegarde locale reste
    /// valide dans tous les cas, aucune exception ne remonte.
    /// </summary>
    private async Task<string?> CopyToExternalAsync(
        string archivePath,
        string archiveName,
        long archiveLength,
        CancellationToken cancellationToken)
    {
        try
        {
            // Recalcule a chaque sauvegarde plutot que resolue une fois au demarrage
            // (RG-M17-009, ADR-019 §2).
            string? externalDestination = BackupDestinations.Resolve(
                _options.ExternalPath, EnumerateVolumes());
            if (externalDestination is null)
            {
                LogExternalMissing();
                return null;
            }

            Directory.CreateDirectory(externalDestination);

            // RG-M17-009, RG-M17-018 : volume externe insuffisant traite comme une destination
            // absente (politique de degradation) plutot qu'un echec de la sauvegarde.
            var drive = new DriveInfo(Path.GetPathRoot(externalDestination)!);
            long availableBytes = drive.AvailableFreeSpace;
            if (!BackupDestinations.HasEnoughSpace(externalDestination, archiveLength, availableBytes))
            {
                LogExternalNoSpace(externalDestination, availableBytes);
                return null;
            }

            // La copie de travail apparait sous son nom definitif uniquement une fois
            // totalement ecrite : le fichier intermediaire reste dans la destination pour
            // que le deplacement soit atomique.
            string externalFile = Path.Combine(externalDestination, archiveName);
            string staging = externalFile + ".part";

            await using (FileStream source = File.OpenRead(archivePath))
            {
                await using FileStream sink = File.Create(staging);
                await source.CopyToAsync(sink, cancellationToken);
            }

            File.Move(staging, externalFile, overwrite: true);
            LogExternalWritten(externalFile);
            return externalFile;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException also covers an invalid external path or drive root. Cancellation
            // is not caught here and propagates.
            LogExternalFailed(exception);
            return null;
        }
    }

    /// <summary>
    /// Enumere les volumes amovibles via la bibliotheque standard (ADR-019 §2) ;
    /// un pilote indisponible a l'enumeration donne simplement un resultat vide.
    /// </summary>
    private static IEnumerable<ExternalVolume> EnumerateVolumes()
    {
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (IOException)
        {
            return [];
        }

        // The collection expression materialises the sequence here, so IsReady is read
        // immediately, inside SafeIsReady. Only Removable drives are listed.
        return
        [
            .. drives
                .Where(d => d.DriveType == DriveType.Removable)
                .Select(d => new ExternalVolume(d.RootDirectory.FullName, SafeIsReady(d))),
        ];
    }

    /// <summary>Disponibilite d'un volume : un pilote en erreur est traite comme indisponible.</summary>
    private static bool SafeIsReady(DriveInfo drive)
    {
        try
        {
            return drive.IsReady;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Supprime les archives <c>.fcbak</c> du repertoire que <see cref="BackupRotation"/>
    /// designe comme hors fenetre de retention (RG-M17-012, RG-M17-016). Sans effet
    /// si le repertoire n'existe pas encore.
    /// </summary>
    private void RotateArchives(string? directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // This pattern must stay in step with ArchiveFilePrefix and ArchiveExtension. Files named
        // any other way are never rotated.
        string[] files = Directory.GetFiles(directory, "SelvoMex-*.fcbak", SearchOption.TopDirectoryOnly);
        foreach (string file in BackupRotation.SelectFilesToDelete(files, _clock.Today))
        {
            try
            {
                File.Delete(file);
                LogArchiveRotated(file);
            }
            catch (IOException exception)
            {
                // Each file is handled on its own, so one failed deletion does not stop the rest
                // of the rotation.
                LogRotationFailed(exception, file);
            }
            catch (UnauthorizedAccessException exception)
            {
                LogRotationFailed(exception, file);
            }
        }
    }

    /// <summary>Empreinte SHA-256 d'un fichier, en hexa majuscules.</summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using FileStream stream = File.OpenRead(filePath);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>Nettoyage opportuniste du repertoire temporaire : un echec ne doit jamais
    /// masquer le resultat de la sauvegarde.</summary>
    private void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (IOException exception)
        {
            LogTempCleanupFailed(exception, directory);
        }
        catch (UnauthorizedAccessException exception)
        {
            LogTempCleanupFailed(exception, directory);
        }
    }

    /// <summary>
    /// LoggerMessage generates these method bodies at build time, and each message placeholder must
    /// match a parameter name.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Archive copiee sur la destination externe {Target} (RG-M17-006)")]
    private partial void LogExternalWritten(string target);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Destination externe introuvable — sauvegarde locale seule (ERR-M17-01, RG-M17-009)")]
    private partial void LogExternalMissing();

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Espace insuffisant sur la destination externe {Destination} ({AvailableBytes} octets) — traitee comme absente (RG-M17-018)")]
    private partial void LogExternalNoSpace(string destination, long availableBytes);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Copie externe abandonnee — la sauvegarde locale reste valide (RG-M17-009)")]
    private partial void LogExternalFailed(Exception exception);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Sauvegarde {Trigger} refusee : operation deja en cours (RG-M17-014)")]
    private partial void LogBackupRefusedConcurrent(BackupTrigger trigger);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Declencheur {Trigger} saute : sauvegarde Success=1 deja effectuee aujourd'hui (RG-M17-004)")]
    private partial void LogTriggerSkipped(BackupTrigger trigger);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Sauvegarde {BackupId} reussie ({SizeBytes} octets)")]
    private partial void LogBackupSucceeded(int backupId, long sizeBytes);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Sauvegarde {BackupId} en echec")]
    private partial void LogBackupFailed(Exception exception, int backupId);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Rotation locale : archive supprimee {ArchivePath}")]
    private partial void LogArchiveRotated(string archivePath);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Rotation locale : suppression impossible de {ArchivePath}")]
    private partial void LogRotationFailed(Exception exception, string archivePath);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Sauvegarde : entree {EntryName} sautee ({Reason})")]
    private partial void LogFileSkipped(string entryName, string reason);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Nettoyage du repertoire temporaire impossible : {Directory}")]
    private partial void LogTempCleanupFailed(Exception exception, string directory);
}
