// Stand-in for PDFtoPrinter (not served by the package registry), written from the App's
// caller (DocumentPrintService.PrintAsync): what to print, where, how many times.
namespace PDFtoPrinter;

/// <summary>Travail d'impression : fichier PDF, imprimante et nombre de copies.</summary>
public sealed class PrintingOptions
{
    /// <summary>Crée un travail ; <paramref name="printerName"/> vide désigne l'imprimante par défaut.</summary>
    public PrintingOptions(string printerName, string filePath)
    {
        ArgumentNullException.ThrowIfNull(printerName);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        PrinterName = printerName;
        FilePath = filePath;
    }

    /// <summary>Nom de l'imprimante ; vide pour l'imprimante par défaut.</summary>
    public string PrinterName { get; }

    /// <summary>Chemin du PDF à imprimer.</summary>
    public string FilePath { get; }

    /// <summary>Nombre de copies (1 au moins).</summary>
    public uint Copies { get; set; } = 1;
}
