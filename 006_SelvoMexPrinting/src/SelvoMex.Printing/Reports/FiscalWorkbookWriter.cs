using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Printing.Reports;

/// <summary>
/// Classeur Excel de l'export comptable : une feuille par journal, nommée d'après son code
/// (Recettes, Depenses, Immobilisations, Salaires).
/// </summary>
public static class FiscalWorkbookWriter
{
    /// <summary>Octets du classeur ; les feuilles se lisent de droite à gauche en arabe.</summary>
    public static byte[] Write(IReadOnlyList<ReportDocumentDto> sheets, Language language)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        return SpreadsheetWriter.Write(sheets.Select(s => (s.ReportCode, s)).ToList(), language == Language.Ar);
    }
}
