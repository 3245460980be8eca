/*
 * Lists installed printers, stores a preferred printer per document type in the UI settings store,
 * and prints PDF bytes through PDFtoPrinter. Preferences are keyed by the DocumentType enum name.
 * Printing writes the bytes to a uniquely named file under local application data. It hands that
 * file to the printer with a two-minute timeout and then tries to delete it. The expected I/O,
 * access, timeout and Win32 failures are logged and return false instead of throwing.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Printing;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;
using PdfPrinting = PDFtoPrinter;

namespace SelvoMex.App.Services.Printing;

/// <summary>Enumeration des imprimantes installees (file locale et connexions reseau).</summary>
public sealed partial class DocumentPrintService : IDocumentPrintService
{
    private readonly UiSettingsStore _settingsStore;
    private readonly ILogger<DocumentPrintService> _logger;

    /// <summary>
    /// A single library printer instance serves every PrintAsync call on this service.
    /// </summary>
    private readonly PdfPrinting.PDFtoPrinterPrinter _printer =
        new();

    public DocumentPrintService(UiSettingsStore settingsStore, ILogger<DocumentPrintService> logger)
    {
        _settingsStore = settingsStore;
        _logger = logger;
    }

    public IReadOnlyList<string> GetPrinters()
    {
        try
        {
            // Both local queues and network printer connections are enumerated, so shared printers
            // appear too.
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            });
            // Names are de-duplicated ignoring case, keeping the first one seen, and then sorted
            // by the current culture. For example, "\\srv\A" and "\\SRV\a" yield one entry.
            return [.. queues.Select(q => q.FullName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.CurrentCulture)];
        }
        catch (PrintSystemException ex)
        {
            // An enumeration failure is logged and returns an empty list, so callers only need to
            // handle "no printers".
            LogPrinterEnumerationFailed(ex);
            return Array.Empty<string>();
        }
    }

    public string? GetPreferredPrinter(DocumentType type)
    {
        // A saved name is used only if it is not blank. Otherwise the system default queue is
        // returned, which can be null.
        if (_settingsStore.Load().PrinterByDocumentType?.TryGetValue(type.ToString(), out var saved) == true
            && !string.IsNullOrWhiteSpace(saved))
            return saved;

        try
        {
            using var server = new LocalPrintServer();
            return server.DefaultPrintQueue?.FullName;
        }
        catch (PrintSystemException ex)
        {
            LogPrinterEnumerationFailed(ex);
            return null;
        }
    }

    public void RememberPrinter(DocumentType type, string printerName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerName);
        var current = _settingsStore.Load();
        // The existing map is copied into a new ordinal dictionary, so the loaded settings are not
        // modified in place. The indexer overwrites any earlier printer for the same type.
        var map = new Dictionary<string, string>(
            current.PrinterByDocumentType ?? new Dictionary<string, string>(StringComparer.Ordinal),
            StringComparer.Ordinal)
        {
            [type.ToString()] = printerName
        };
        // The whole settings record is saved again, with only the printer map replaced.
        _settingsStore.Save(current with { PrinterByDocumentType = map });
    }

    // Attente maximale de la fin du rendu du spouleur.
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromMinutes(2);

    public async Task<bool> PrintAsync(byte[] pdf, string? printerName, int copies,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pdf);

        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelvoMex", "Print");
        Directory.CreateDirectory(path);
        // The "N" format gives 32 hex digits without hyphens, so concurrent prints get distinct
        // file names.
        var file = Path.Combine(path, string.Create(CultureInfo.InvariantCulture, $"{Guid.NewGuid():N}.pdf"));

        try
        {
            await File.WriteAllBytesAsync(file, pdf, cancellationToken).ConfigureAwait(false);
            // A null printer name is passed to the library as an empty string. Copies below 1,
            // such as 0 or -3, print one copy.
            var options = new PdfPrinting.PrintingOptions(printerName ?? string.Empty, file)
            {
                Copies = (uint)Math.Max(1, copies)
            };
            // This waits at most PrintTimeout for the spooler to finish rendering.
            await _printer.Print(options, PrintTimeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidOperationException or TimeoutException
                                       or Win32Exception)
        {
            // Le PDF reste stocke : l'utilisateur peut reimprimer depuis la fiche patient.
            LogPrintFailed(ex);
            return false;
        }
        finally
        {
            // Runs after success, after a handled failure, and when an uncaught exception such as
            // cancellation propagates.
            TryDelete(file);
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            // Deletion failures are logged at Debug and swallowed, so cleanup never changes
            // PrintAsync's result.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Verrou tenu par le spouleur : le PDF temporaire disparaitra plus tard.
            LogTemporaryFileNotDeleted(ex);
        }
    }

    [LoggerMessage(5101, LogLevel.Warning, "Enumeration des imprimantes impossible.")]
    private partial void LogPrinterEnumerationFailed(Exception exception);

    [LoggerMessage(5102, LogLevel.Warning, "Impression echouee : le document reste reimprimable.")]
    private partial void LogPrintFailed(Exception exception);

    /// <summary>
    /// This is Debug level because an undeleted temporary file is expected when the spooler still
    /// holds it.
    /// </summary>
    [LoggerMessage(5103, LogLevel.Debug, "Fichier temporaire d'impression non efface, purge differee.")]
    private partial void LogTemporaryFileNotDeleted(Exception exception);
}
