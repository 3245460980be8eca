/*
 * Stores a stream as the archive PDF of an existing printable document and then records that path
 * and audit fields in the database. The copy goes to a sibling temporary file, which replaces the
 * final file only once copying finishes. A failed copy therefore leaves any earlier archive
 * untouched.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Entities;
using SelvoMex.Services.Settings;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Documents;

public sealed partial class DocumentService : IDocumentService
{
    public async Task<DocumentOperationResult> SaveArchiveAsync(
        int documentId,
        Stream content,
        DocumentActionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(context);
        if (await _db.PrintableDocuments.FirstOrDefaultAsync(d => d.Id == documentId, cancellationToken) is not { } document)
        {
            return new DocumentOperationResult(DocumentOperationStatus.NotFound);
        }

        // Document 42 created in year Y gives Documents/Y/42.pdf, and the invariant culture keeps
        // the digits unlocalized.
        string relativePath = string.Create(
            CultureInfo.InvariantCulture,
            $"{DocumentsOptions.ArchiveFolderName}/{document.CreatedAtUtc.Year}/{document.Id}.pdf");
        if (!TryResolveStoragePath(relativePath, out string absolutePath))
        {
            return new DocumentOperationResult(DocumentOperationStatus.NotFound);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
        string temporaryPath = absolutePath + ".tmp";
        FileStream? file = null;
        try
        {
            file = File.Create(temporaryPath);
            await content.CopyToAsync(file, cancellationToken);
        }
        catch (Exception)
        {
            // Closes the partial temporary file before rethrowing, leaving the final file and
            // database row unchanged.
            if (file is not null)
            {
                await file.DisposeAsync();
            }

            throw;
        }

        // Closes the handle before the move, so the rename does not act on a file still held open.
        await file.DisposeAsync();
        File.Move(temporaryPath, absolutePath, overwrite: true);
        document.FilePath = relativePath;
        document.UpdatedAtUtc = _clock.UtcNow;
        document.UpdatedByUserId = context.UserId;
        // Runs only after the move, so the path recorded here names a completed file.
        await _db.SaveChangesAsync(cancellationToken);
        LogArchiveStored(document.Id);
        return new DocumentOperationResult(DocumentOperationStatus.Success);
    }
}
