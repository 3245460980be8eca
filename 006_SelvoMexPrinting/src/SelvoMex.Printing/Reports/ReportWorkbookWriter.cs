using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Printing.Reports;

/// <summary>Classeur Excel d'un rapport : une feuille nommée d'après son titre.</summary>
public static class ReportWorkbookWriter
{
    /// <summary>Octets du classeur ; la feuille se lit de droite à gauche en arabe.</summary>
    public static byte[] Write(ReportDocumentDto report, Language language)
    {
        ArgumentNullException.ThrowIfNull(report);
        return SpreadsheetWriter.Write([(report.Title, report)], language == Language.Ar);
    }
}
