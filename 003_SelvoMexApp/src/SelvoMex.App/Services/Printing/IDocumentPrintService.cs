using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Services.Printing;

/// <summary>Printer enumeration, per-machine printer defaults and silent PDF printing for the local client (RL-19-03: print bytes flow server → client → spooler; the cabinet logo is cached per file name under `LogoCache/`).</summary>
public interface IDocumentPrintService
{
    /// <summary>Installed printers in spooler order; never throws (an empty list is the "no printer" signal, shown as an inline status instead of a dialog).</summary>
    IReadOnlyList<string> GetPrinters();

    /// <summary>Remembered printer for a document type, or <see langword="null"/> when nothing was remembered yet (spooler default).</summary>
    string? GetPreferredPrinter(DocumentType type);

    /// <summary>Remembers the just-used printer for the next document of the same type on this machine (local settings only — no server write).</summary>
    void RememberPrinter(DocumentType type, string? printerName);

    /// <summary>Silent print via the PDFtoPrinter helper (`Assets\Tools\PDFtoPrint\PDFtoPrinter.exe`); <paramref name="printerName"/> <see langword="null"/> prints to the spooler default. Throws on launch failure, timeout or a non-zero helper exit.</summary>
    Task<bool> PrintAsync(byte[] pdf, string? printerName, int copies, CancellationToken cancellationToken = default);
}
