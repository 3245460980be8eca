// Stand-in for PDFtoPrinter (not served by the package registry), written from the App's
// caller (DocumentPrintService.PrintAsync). The real package drives a Windows printer; the
// printer is a device, so this stand-in spools each copy of the PDF into a folder per printer
// (PDFTOPRINTER_SPOOL_DIR, or PDFtoPrinter/spool under the temporary folder), within the
// timeout given.
namespace PDFtoPrinter;

/// <summary>Envoie un PDF à une imprimante.</summary>
public sealed class PDFtoPrinterPrinter
{
    private const string DefaultPrinterFolder = "default";

    /// <summary>Imprime <see cref="PrintingOptions.FilePath"/> ; lève <see cref="TimeoutException"/> au-delà de <paramref name="timeout"/>.</summary>
    public async Task Print(PrintingOptions options, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!File.Exists(options.FilePath))
        {
            throw new FileNotFoundException("PDF to print not found.", options.FilePath);
        }

        var folder = Path.Combine(SpoolRoot(), PrinterFolder(options.PrinterName));
        Directory.CreateDirectory(folder);
        var job = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
        var copies = Math.Max(1u, options.Copies);

        using var timeoutSource = new CancellationTokenSource(timeout);
        try
        {
            for (var copy = 1; copy <= copies; copy++)
            {
                var target = Path.Combine(folder, $"{job}-{copy}.pdf");
                await using var source = File.OpenRead(options.FilePath);
                await using var spooled = File.Create(target);
                await source.CopyToAsync(spooled, timeoutSource.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
        {
            throw new TimeoutException($"Printing did not finish within {timeout}.");
        }
    }

    private static string SpoolRoot() =>
        Environment.GetEnvironmentVariable("PDFTOPRINTER_SPOOL_DIR") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Path.GetTempPath(), "PDFtoPrinter", "spool");

    private static string PrinterFolder(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return DefaultPrinterFolder;
        }
        var invalid = Path.GetInvalidFileNameChars();
        return new string(printerName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
