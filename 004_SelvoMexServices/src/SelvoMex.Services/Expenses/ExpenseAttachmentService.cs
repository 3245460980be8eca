using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using SelvoMex.Domain;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Expenses;

/// <summary>
/// Pièce justificative d'une dépense (M08) — docs/m08.md §1.5.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>Dépôt : contrôle de la taille et de la signature du fichier, stocké sous
/// <c>{StorageDirectory}/Expenses/{yyyy}/{expenseId}/{sha256}{ext}</c>,
/// chemin relatif seul persisté,
/// <c>AuditJsonOptions</c> (Web),
/// <c>OwnerEntityType = "ExpenseEntry"</c>.</item>
/// <item>Toutes les écritures exigent un acteur explicite (PRG-044).</item>
/// </list>
/// </remarks>
public sealed partial class ExpenseAttachmentService : IExpenseAttachmentService
{
    /// <summary>Plafond strict (10 Mio) : un fichier strictement supérieur est
    /// refusé (ERR-M08-07).</summary>
    private const int MaxAttachmentBytes = 10 * 1024 * 1024;

    /// <summary>Signature PNG (huit octets de l'en-tête officiel).</summary>
    private static readonly byte[] PngSignature =
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>Signature JPEG (trois premiers octets du marqueur de <c>SOI</c>).</summary>
    private static readonly byte[] JpegSignature = [0xFF, 0xD8, 0xFF];

    /// <summary>Signature PDF (<c>%PDF-</c>).</summary>
    private static readonly byte[] PdfSignature = [0x25, 0x50, 0x44, 0x46, 0x2D];

    /// <summary>Type MIME persisté pour une image PNG.</summary>
    private const string PngContentType = "image/png";

    /// <summary>Type MIME persisté pour une image JPEG.</summary>
    private const string JpegContentType = "image/jpeg";

    /// <summary>Type MIME persisté pour un document PDF.</summary>
    private const string PdfContentType = "application/pdf";

    /// <summary>Suffixe du fichier temporaire avant renommage atomique.</summary>
    private const string TemporarySuffix = ".tmp";

    /// <summary>Longueur maximale du nom de fichier conservé (PRG-016).</summary>
    private const int MaxFileNameLength = 120;

    /// <summary>Actions inscrites au journal d'audit.</summary>
    private const string AttachAction = "Attach";
    private const string DetachAction = "Detach";

    /// <summary>Identifiant métier des pièces portées par une dépense (PRG-010).</summary>
    private const string ExpenseOwnerType = "ExpenseEntry";

    /// <summary>Options JSON (Web) des instantanés d'audit.</summary>
    private static readonly JsonSerializerOptions AuditJsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly SelvoMexDbContext _db;
    private readonly ExpensesOptions _options;
    private readonly IClock _clock;
    private readonly ILogger<ExpenseAttachmentService> _logger;

    /// <summary>Initialise le service avec son accès EF Core, les options de
    /// module, l'horloge explicite et le journal.</summary>
    public ExpenseAttachmentService(
        SelvoMexDbContext db,
        ExpensesOptions options,
        IClock clock,
        ILogger<ExpenseAttachmentService> logger)
    {
        _db = db;
        _options = options;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Détecteur déterministe des formats autorisés (m08 §1.5.3 / §5.3) :
    /// seuls les huit premiers octets de PNG, les cinq premiers de PDF et
    /// les trois premiers de JPEG font foi — l'extension et le type MIME
    /// déclarés ne sont jamais consultés.
    /// </summary>
    /// <param name="content">Octets du fichier reçu.</param>
    /// <returns>Extension canonique et type MIME persisté (§1.5.4) si le
    /// format est autorisé, <see langword="null"/> sinon (ERR-M08-06).</returns>
    public static (string Extension, string ContentType)? DetectFormat(ReadOnlySpan<byte> content)
    {
        // The three signatures start with different first bytes, so the test order does not change
        // the result. Content shorter than a signature never matches it, so empty input returns
        // null.
        if (content.StartsWith(PngSignature))
        {
            return (".png", PngContentType);
        }

        if (content.StartsWith(JpegSignature))
        {
            return (".jpg", JpegContentType);
        }

        if (content.StartsWith(PdfSignature))
        {
            return (".pdf", PdfContentType);
        }

        return null;
    }

    /// <summary>
    /// Nom de fichier conservé : uniquement le nom (sans répertoire), sans
    /// caractère de contrôle, tronqué à 120 caractères (PRG-016).
    /// </summary>
    /// <param name="fileName">Nom proposé par le client.</param>
    /// <param name="extension">Extension retenue par le détecteur.</param>
    /// <returns>Nom sûr pour l'affichage.</returns>
    public static string SanitizeFileName(string? fileName, string extension)
    {
        // GetFileName drops any directory part of the client name, then control characters are
        // removed. A null or whitespace-only name becomes empty here.
        var safe = string.Concat(
                (string.IsNullOrWhiteSpace(fileName) ? string.Empty : Path.GetFileName(fileName.Trim()))
                .Where(c => !char.IsControl(c)))
            .Trim();

        if (safe.Length == 0)
        {
            // The fallback uses the detected extension, e.g. "justificatif.pdf".
            return "justificatif" + extension;
        }

        // Truncation keeps the first 120 characters, so a long name can lose its extension. The
        // name is only used for display, not for the path.
        return safe.Length <= MaxFileNameLength ? safe : safe[..MaxFileNameLength];
    }

    /// <summary>
    /// Dépose une pièce jointe : plafond strict, détecteur de signature,
    /// dédoublonnage par SHA-256, écriture atomique sur le volume local,
    /// ligne <c>Attachment</c> et audit <c>Attach</c> dans une seule
    /// transaction (m08 §1.5.6, §5.2).
    /// </summary>
    /// <param name="expenseId">Dépense propriétaire.</param>
    /// <param name="content">Flux binaire du fichier choisi.</param>
    /// <param name="fileName">Nom proposé par le client.</param>
    /// <param name="context">Acteur de l'opération (PRG-044).</param>
    /// <param name="cancellationToken">Jeton d'annulation.</param>
    /// <returns>Métadonnées enregistrées ou code d'échec (m08 §5.8).</returns>
    public async Task<ExpenseOperationResult<ExpenseAttachmentDto>> UploadAsync(
        int expenseId, Stream content, string fileName, ExpenseActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(context);

        // Only Id and EntryDate are loaded; EntryDate supplies the year segment of the storage
        // path.
        var entry = await _db.ExpenseEntries.AsNoTracking()
            .Where(e => e.Id == expenseId)
            .Select(e => new { e.Id, e.EntryDate })
            .FirstOrDefaultAsync(cancellationToken);
        if (entry is null)
        {
            return new ExpenseOperationResult<ExpenseAttachmentDto>(ExpenseOperationStatus.NotFound, null, null);
        }

        var payload = await ReadCappedAsync(content, cancellationToken);
        // A null payload means the cap was exceeded. An oversized and an empty file share the same
        // error code.
        if (payload is null || payload.Length == 0)
        {
            LogAttachmentRejectedSize(expenseId);
            return Invalid("ERR-M08-07");
        }

        // The extension and MIME type come only from the content; the client file name plays no
        // part.
        var detected = DetectFormat(payload);
        if (detected is null)
        {
            LogAttachmentRejectedSignature(expenseId);
            return Invalid("ERR-M08-06");
        }

        // The hash covers exactly the received bytes. Convert.ToHexString yields uppercase, so
        // duplicate lookup compares uppercase values.
        var sha256 = Convert.ToHexString(SHA256.HashData(payload));
        var existing = await _db.Attachments.AsNoTracking().FirstOrDefaultAsync(
            a => a.OwnerEntityType == ExpenseOwnerType && a.OwnerEntityId == expenseId && a.Sha256 == sha256,
            cancellationToken);
        // A duplicate (same expense, same hash) returns the existing row as Success. Nothing is
        // written, no audit is added, and the newly proposed file name is ignored.
        if (existing is not null)
        {
            return new ExpenseOperationResult<ExpenseAttachmentDto>(
                ExpenseOperationStatus.Success, ToDto(existing), null);
        }

        // Chemin relatif de stockage (m08 §1.5.5) : yyyy dérivé de la date
        // comptable de la dépense, SHA-256 calculé sur les octets reçus avant
        // toute écriture — le nom du fichier est toujours un hex + extension
        // détectée, jamais une entrée client brute (INV-036).
        var relativePath = BuildRelativePath(entry.EntryDate, expenseId, sha256, detected.Value.Extension);
        // The file is written before the transaction opens. If the database steps below fail, the
        // file stays on disk with no row.
        await WriteAtomicallyAsync(relativePath, payload, cancellationToken);

        var attachment = new Attachment
        {
            OwnerEntityType = ExpenseOwnerType,
            OwnerEntityId = expenseId,
            FileName = SanitizeFileName(fileName, detected.Value.Extension),
            FilePath = relativePath,
            MimeType = detected.Value.ContentType,
            SizeBytes = payload.Length,
            Sha256 = sha256,
            CreatedAtUtc = _clock.UtcNow,
            CreatedByUserId = context.UserId
        };

        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        _db.Attachments.Add(attachment);
        // This first save assigns attachment.Id, which the audit row needs. Both saves share the
        // transaction, so a failure before commit leaves neither row.
        await _db.SaveChangesAsync(cancellationToken);
        AddAudit(attachment.Id, AttachAction, context, afterJson: Snapshot(attachment));
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        LogAttachmentSaved(attachment.Id, expenseId, payload.Length);

        return new ExpenseOperationResult<ExpenseAttachmentDto>(ExpenseOperationStatus.Success, ToDto(attachment), null);
    }

    /// <summary>
    /// Ouvre une pièce jointe en lecture seule après contrôle du chemin
    /// (INV-036 : aucun argument client ne construit le chemin) : le fichier
    /// est lu puis sa taille et sa signature sont revalidées (m08 §1.5.3).
    /// </summary>
    /// <param name="attachmentId">Identifiant de la pièce jointe.</param>
    /// <param name="cancellationToken">Jeton d'annulation.</param>
    /// <returns>Octets et type MIME pour le client HTTP, <see langword="null"/>
    /// si la ligne est absente ou si le fichier est indisponible ou invalide
    /// (journalisé côté serveur).</returns>
    public async Task<ExpenseAttachmentFile?> OpenAsync(int attachmentId, CancellationToken cancellationToken = default)
    {
        // The owner type filter means only expense attachments are served, even when the id exists
        // for another owner.
        var attachment = await _db.Attachments.AsNoTracking().FirstOrDefaultAsync(
            a => a.Id == attachmentId && a.OwnerEntityType == ExpenseOwnerType, cancellationToken);
        if (attachment is null)
        {
            return null;
        }

        // The stored path is resolved under the root before File.Exists, so a persisted value
        // cannot reach outside the storage directory.
        if (!TryResolveStoragePath(attachment.FilePath, out var fullPath) || !File.Exists(fullPath))
        {
            LogAttachmentFileUnavailable(attachment.Id, attachment.FilePath);
            return null;
        }

        var payload = await File.ReadAllBytesAsync(fullPath, cancellationToken);
        // Size and signature are checked again on the bytes read from disk. The returned MIME type
        // comes from those bytes, not from the stored MimeType. The whole file is read before the
        // size check.
        if (payload.Length > MaxAttachmentBytes
            || DetectFormat(payload) is not { } detected)
        {
            LogAttachmentFileUnavailable(attachment.Id, attachment.FilePath);
            return null;
        }

        return new ExpenseAttachmentFile(payload, detected.ContentType, attachment.FileName);
    }

    /// <summary>
    /// Retire une pièce justificative (auteur ou administrateur, dépense non
    /// verrouillée et période ouverte) : suppression de la ligne dans la même
    /// transaction que l'audit <c>Detach</c> ; le fichier orphelin est
    /// volontairement conservé (m08 §5.6).
    /// </summary>
    /// <param name="attachmentId">Pièce jointe à retirer.</param>
    /// <param name="context">Acteur de l'opération (PRG-044).</param>
    /// <param name="cancellationToken">Jeton d'annulation.</param>
    /// <returns>Résultat tracé (ou code d'échec de référence).</returns>
    public async Task<ExpenseOperationResult> DeleteAsync(int attachmentId, ExpenseActionContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);

        var attachment = await _db.Attachments.FirstOrDefaultAsync(
            a => a.Id == attachmentId && a.OwnerEntityType == ExpenseOwnerType, cancellationToken);
        if (attachment is null)
        {
            return new ExpenseOperationResult(ExpenseOperationStatus.NotFound, null);
        }

        // Only the author or an Admin may remove the attachment; any other role gets Forbidden
        // even on an unlocked expense.
        if (attachment.CreatedByUserId != context.UserId && context.Role != UserRole.Admin)
        {
            return new ExpenseOperationResult(ExpenseOperationStatus.Forbidden, null);
        }

        var date = await _db.ExpenseEntries.AsNoTracking()
            .Where(e => e.Id == attachment.OwnerEntityId)
            .Select(e => (DateOnly?)e.EntryDate)
            .FirstOrDefaultAsync(cancellationToken);
        // Deletion is blocked if the expense is locked or its entry month has a fiscal period
        // lock. If the expense row is missing, date is null, the period check is skipped and
        // deletion proceeds.
        var locked = await _db.ExpenseEntries.AnyAsync(
            e => e.Id == attachment.OwnerEntityId && e.IsLocked, cancellationToken)
            || (date.HasValue && await _db.FiscalPeriodLocks.AnyAsync(
                l => l.Year == date.Value.Year && l.Month == date.Value.Month, cancellationToken));
        if (locked)
        {
            return new ExpenseOperationResult(ExpenseOperationStatus.Conflict, "ERR-M08-04");
        }

        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
        // The snapshot is taken from the tracked entity before removal and becomes the audit's
        // before state.
        var before = Snapshot(attachment);
        _db.Attachments.Remove(attachment);
        await _db.SaveChangesAsync(cancellationToken);
        // The audit uses the id passed by the caller, which equals the removed row's id.
        AddAudit(attachmentId, DetachAction, context, beforeJson: before);
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        LogAttachmentDeleted(attachmentId, attachment.OwnerEntityId);

        return new ExpenseOperationResult(ExpenseOperationStatus.Success, null);
    }

    /// <summary>
    /// Chemin relatif sous le volume de stockage (m08 §1.5.5) :
    /// <c>Expenses/{yyyy}/{expenseId}/{sha256}{ext}</c> — <c>yyyy</c> vient de
    /// la date comptable de la dépense ; le nom du fichier est un hex +
    /// extension détectée, jamais une entrée client (INV-036).
    /// </summary>
    private static string BuildRelativePath(DateOnly entryDate, int expenseId, string sha256, string extension)
    {
        const string top = "Expenses";
        // D4 and D8 pad the segments: year 987 and expense 42 give "Expenses/0987/00000042/"
        // followed by the 64 uppercase hex characters and the extension. Forward slashes are
        // persisted as-is.
        return string.Create(CultureInfo.InvariantCulture, $"{top}/{entryDate.Year:D4}/{expenseId:D8}/{sha256}{extension}");
    }

    /// <summary>Écrit le fichier sur le volume par fichier temporaire dans le
    /// même répertoire puis renommage atomique (m08 §1.5.6) ; le répertoire
    /// de destination est créé au besoin.</summary>
    private async Task WriteAtomicallyAsync(string relativePath, byte[] content, CancellationToken cancellationToken)
    {
        var destination = Path.Combine(_options.StorageDirectory, relativePath);
        var directory = Path.GetDirectoryName(destination);
        // GetDirectoryName returns null only for a root path. Here relativePath always has
        // directory segments.
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        // The temporary file sits in the destination directory, so the move stays on one volume.
        var temporaryPath = destination + TemporarySuffix;
        await File.WriteAllBytesAsync(temporaryPath, content, cancellationToken);
        // overwrite is needed because the same expense/hash path can already exist: DeleteAsync
        // keeps the file on disk. The hash in the name means the existing bytes are identical.
        File.Move(temporaryPath, destination, overwrite: true);
    }

    /// <summary>Contrôle le chemin relatif persisté : le résultat doit se
    /// trouver strictement sous la racine du module (m08 §1.5.5).</summary>
    private bool TryResolveStoragePath(string relativePath, out string fullPath)
    {
        var root = Path.GetFullPath(_options.StorageDirectory);
        var candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        // The separator is appended after trimming so that a sibling with the same prefix (root
        // "store" vs "store2") fails the check. A candidate equal to the root itself also fails.
        // The comparison ignores case.
        if (!candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            fullPath = string.Empty;
            return false;
        }

        fullPath = candidate;
        return true;
    }

    /// <summary>Lit un flux en s'arrêtant dès que plus de
    /// <see cref="MaxAttachmentBytes"/> octets sont lus (PRG-015) : le tampon
    /// n'excède jamais ce plafond d'un octet de plus.</summary>
    private static async Task<byte[]?> ReadCappedAsync(Stream content, CancellationToken cancellationToken)
    {
        // Probing one byte past the cap is what separates an accepted file of exactly 10 485 760
        // bytes from a rejected one of 10 485 761 or more, without reading the rest of the stream.
        // The buffer is always allocated at cap + 1, whatever the real size.
        const int ProbeBytes = MaxAttachmentBytes + 1;
        var buffer = new byte[ProbeBytes];
        var read = 0;
        while (read < ProbeBytes)
        {
            var chunk = await content.ReadAsync(buffer.AsMemory(read), cancellationToken);
            if (chunk == 0)
            {
                break;
            }

            read += chunk;
        }

        if (read > MaxAttachmentBytes)
        {
            return null;
        }

        // This returns an exact-length copy. An empty stream yields a zero-length array, which
        // UploadAsync also rejects as ERR-M08-07.
        return buffer[..read];
    }

    private static ExpenseAttachmentDto ToDto(Attachment attachment)
    {
        return new ExpenseAttachmentDto(
            attachment.Id,
            attachment.FileName,
            attachment.MimeType,
            attachment.SizeBytes,
            attachment.Sha256,
            attachment.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
    }

    private static ExpenseOperationResult<ExpenseAttachmentDto> Invalid(string errorCode) =>
        new(ExpenseOperationStatus.Invalid, null, errorCode);

    private static string Snapshot(Attachment attachment) =>
        JsonSerializer.Serialize(new
        {
            attachment.OwnerEntityType,
            attachment.OwnerEntityId,
            attachment.FileName,
            attachment.FilePath,
            attachment.MimeType,
            attachment.SizeBytes,
            attachment.Sha256
        }, AuditJsonOptions);

    private void AddAudit(int attachmentId, string action, ExpenseActionContext context, string? beforeJson = null, string? afterJson = null)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            EntityType = "Attachment",
            EntityId = attachmentId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            BeforeJson = beforeJson,
            AfterJson = afterJson,
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = _clock.UtcNow
        });
    }

    [LoggerMessage(EventId = 5811, Level = LogLevel.Information,
        Message = "Pièce jointe {AttachmentId} déposée sur la dépense {ExpenseId} : {SizeBytes} octets")]
    private partial void LogAttachmentSaved(int attachmentId, int expenseId, int sizeBytes);

    [LoggerMessage(EventId = 5812, Level = LogLevel.Warning,
        Message = "Pièce jointe refusée sur la dépense {ExpenseId} : taille hors limite (ERR-M08-07)")]
    private partial void LogAttachmentRejectedSize(int expenseId);

    [LoggerMessage(EventId = 5813, Level = LogLevel.Warning,
        Message = "Pièce jointe refusée sur la dépense {ExpenseId} : signature inconnue (ERR-M08-06)")]
    private partial void LogAttachmentRejectedSignature(int expenseId);

    [LoggerMessage(EventId = 5814, Level = LogLevel.Warning,
        Message = "Pièce jointe {AttachmentId} retirée de la dépense {ExpenseId}")]
    private partial void LogAttachmentDeleted(int attachmentId, int expenseId);

    [LoggerMessage(EventId = 5815, Level = LogLevel.Error,
        Message = "Fichier de la pièce jointe {AttachmentId} indisponible ou altéré : {FilePath}")]
    private partial void LogAttachmentFileUnavailable(int attachmentId, string filePath);
}
