/*
 * Builds an .xlsx package by hand as a zip of XML parts: content types, package relationships,
 * workbook, workbook relationships, styles and one worksheet per sheet, each written through
 * Entry. Sheets are numbered by position. The n-th sheet is worksheets/sheetN.xml, relationship
 * rIdN and sheetId N, and styles take rId count+1. ContentTypes, Workbook and
 * WorkbookRelationships must therefore all follow the same count and order. Text is written inline
 * in each cell, with no shared strings part, and numbers use the invariant culture.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using SelvoMex.Domain.Contracts.Documents;

namespace SelvoMex.Printing.Reports;

/// <summary>
/// Écrit un classeur Excel (.xlsx, SpreadsheetML) d'une feuille par tableau : titre, période et
/// filtres en tête, puis les en-têtes de colonnes, les lignes et la ligne de totaux. Les cellules
/// numériques gardent leur valeur (calculable dans le tableur) ; les autres leur texte.
/// </summary>
internal static class SpreadsheetWriter
{
    /// <summary>
    /// Excel's limit on sheet name length, enforced in UniqueSheetNames.
    /// </summary>
    private const int MaxSheetNameLength = 31;
    /// <summary>
    /// Namespace and relationship-type identifiers defined by the Open XML package and
    /// SpreadsheetML standards; spreadsheet applications only recognise the parts when these match
    /// exactly.
    /// </summary>
    private const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string WorksheetType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";
    private const string StylesType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles";
    private const string DocumentType = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";

    // Index des formats de cellule declares dans styles.xml.
    private const int BoldStyle = 1;
    private const int TitleStyle = 2;

    /// <summary>
    /// Characters that Excel refuses in sheet names; UniqueSheetNames replaces each one with a
    /// space.
    /// </summary>
    private static readonly char[] ForbiddenSheetNameCharacters = ['[', ']', ':', '*', '?', '/', '\\'];

    /// <summary>Classeur des feuilles données, dans l'ordre ; de droite à gauche si demandé.</summary>
    internal static byte[] Write(IReadOnlyList<(string Name, ReportDocumentDto Report)> sheets, bool rightToLeft)
    {
        ArgumentNullException.ThrowIfNull(sheets);
        // An empty list is rejected, because a workbook needs at least one sheet.
        if (sheets.Count == 0)
        {
            throw new ArgumentException("A workbook needs at least one sheet.", nameof(sheets));
        }

        // Names are cleaned and made unique before writing; names[i] belongs to sheets[i].
        var names = UniqueSheetNames(sheets.Select(s => s.Name));
        using var buffer = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. The archive must
        // be disposed, which writes the zip directory, before ToArray reads the buffer, hence the
        // inner using block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            Entry(zip, "[Content_Types].xml", w => ContentTypes(w, sheets.Count));
            Entry(zip, "_rels/.rels", PackageRelationships);
            Entry(zip, "xl/workbook.xml", w => Workbook(w, names));
            Entry(zip, "xl/_rels/workbook.xml.rels", w => WorkbookRelationships(w, sheets.Count));
            Entry(zip, "xl/styles.xml", Styles);
            for (var index = 0; index < sheets.Count; index++)
            {
                var report = sheets[index].Report;
                // Part names are 1-based, matching ContentTypes and WorkbookRelationships.
                Entry(zip, $"xl/worksheets/sheet{index + 1}.xml", w => Worksheet(w, report, rightToLeft));
            }
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// Each part is written as UTF-8 without a byte order mark. The writer is disposed before the
    /// entry stream, so its buffered content is flushed into the entry.
    /// </summary>
    private static void Entry(ZipArchive zip, string path, Action<XmlWriter> write)
    {
        var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
        using var stream = entry.Open();
        using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        writer.WriteStartDocument(standalone: true);
        write(writer);
        writer.WriteEndDocument();
    }

    private static void ContentTypes(XmlWriter w, int sheetCount)
    {
        const string ns = "http://schemas.openxmlformats.org/package/2006/content-types";
        w.WriteStartElement("Types", ns);
        // Default entries give types by file extension; Override entries give them for specific
        // parts, one per worksheet.
        Default(w, ns, "rels", "application/vnd.openxmlformats-package.relationships+xml");
        Default(w, ns, "xml", "application/xml");
        Override(w, ns, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
        Override(w, ns, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
        for (var index = 1; index <= sheetCount; index++)
        {
            Override(w, ns, $"/xl/worksheets/sheet{index}.xml",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
        }
        w.WriteEndElement();

        static void Default(XmlWriter w, string ns, string extension, string type)
        {
            w.WriteStartElement("Default", ns);
            w.WriteAttributeString("Extension", extension);
            w.WriteAttributeString("ContentType", type);
            w.WriteEndElement();
        }

        static void Override(XmlWriter w, string ns, string part, string type)
        {
            w.WriteStartElement("Override", ns);
            w.WriteAttributeString("PartName", part);
            w.WriteAttributeString("ContentType", type);
            w.WriteEndElement();
        }
    }

    private static void PackageRelationships(XmlWriter w)
    {
        w.WriteStartElement("Relationships", PackageRelationshipNamespace);
        // The package root points to the workbook as the main document.
        Relationship(w, "rId1", DocumentType, "xl/workbook.xml");
        w.WriteEndElement();
    }

    private static void Workbook(XmlWriter w, IReadOnlyList<string> names)
    {
        w.WriteStartElement("workbook", MainNamespace);
        // Declares the r prefix so that each sheet's id attribute is written as r:id in the
        // relationships namespace.
        w.WriteAttributeString("xmlns", "r", null, RelationshipNamespace);
        w.WriteStartElement("sheets", MainNamespace);
        for (var index = 0; index < names.Count; index++)
        {
            w.WriteStartElement("sheet", MainNamespace);
            w.WriteAttributeString("name", names[index]);
            w.WriteAttributeString("sheetId", (index + 1).ToString(CultureInfo.InvariantCulture));
            // rIdN here must match the Id given to worksheets/sheetN.xml in WorkbookRelationships.
            w.WriteAttributeString("id", RelationshipNamespace, $"rId{index + 1}");
            w.WriteEndElement();
        }
        w.WriteEndElement();
        w.WriteEndElement();
    }

    private static void WorkbookRelationships(XmlWriter w, int sheetCount)
    {
        w.WriteStartElement("Relationships", PackageRelationshipNamespace);
        for (var index = 1; index <= sheetCount; index++)
        {
            Relationship(w, $"rId{index}", WorksheetType, $"worksheets/sheet{index}.xml");
        }
        // With two sheets, rId1 and rId2 point to the worksheets and rId3 to styles. Targets are
        // relative to the xl folder.
        Relationship(w, $"rId{sheetCount + 1}", StylesType, "styles.xml");
        w.WriteEndElement();
    }

    private static void Relationship(XmlWriter w, string id, string type, string target)
    {
        w.WriteStartElement("Relationship", PackageRelationshipNamespace);
        w.WriteAttributeString("Id", id);
        w.WriteAttributeString("Type", type);
        w.WriteAttributeString("Target", target);
        w.WriteEndElement();
    }

    // Trois formats : normal, gras (en-tetes, totaux), titre (gras, plus grand).
    private static void Styles(XmlWriter w)
    {
        w.WriteStartElement("styleSheet", MainNamespace);

        // Fonts 0, 1 and 2 are used in that order by cellXfs 0, 1 and 2, so a cell format index
        // equals its font index.
        w.WriteStartElement("fonts", MainNamespace);
        w.WriteAttributeString("count", "3");
        Font(w, bold: false, size: 11);
        Font(w, bold: true, size: 11);
        Font(w, bold: true, size: 14);
        w.WriteEndElement();

        w.WriteStartElement("fills", MainNamespace);
        w.WriteAttributeString("count", "2");
        // The first two fills are the none and gray125 pair that spreadsheet applications expect
        // at the start of the list.
        foreach (var pattern in new[] { "none", "gray125" })
        {
            w.WriteStartElement("fill", MainNamespace);
            w.WriteStartElement("patternFill", MainNamespace);
            w.WriteAttributeString("patternType", pattern);
            w.WriteEndElement();
            w.WriteEndElement();
        }
        w.WriteEndElement();

        w.WriteStartElement("borders", MainNamespace);
        w.WriteAttributeString("count", "1");
        w.WriteStartElement("border", MainNamespace);
        w.WriteEndElement();
        w.WriteEndElement();

        w.WriteStartElement("cellStyleXfs", MainNamespace);
        w.WriteAttributeString("count", "1");
        CellFormat(w, 0);
        w.WriteEndElement();

        // Each count attribute must equal the number of child elements written; here three formats
        // back index 0, BoldStyle and TitleStyle.
        w.WriteStartElement("cellXfs", MainNamespace);
        w.WriteAttributeString("count", "3");
        CellFormat(w, 0);
        CellFormat(w, 1);
        CellFormat(w, 2);
        w.WriteEndElement();

        w.WriteEndElement();

        static void Font(XmlWriter w, bool bold, int size)
        {
            w.WriteStartElement("font", MainNamespace);
            if (bold)
            {
                w.WriteStartElement("b", MainNamespace);
                w.WriteEndElement();
            }
            w.WriteStartElement("sz", MainNamespace);
            w.WriteAttributeString("val", size.ToString(CultureInfo.InvariantCulture));
            w.WriteEndElement();
            w.WriteStartElement("name", MainNamespace);
            w.WriteAttributeString("val", "Calibri");
            w.WriteEndElement();
            w.WriteEndElement();
        }

        static void CellFormat(XmlWriter w, int fontId)
        {
            w.WriteStartElement("xf", MainNamespace);
            w.WriteAttributeString("numFmtId", "0");
            w.WriteAttributeString("fontId", fontId.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("fillId", "0");
            w.WriteAttributeString("borderId", "0");
            // applyFont is only set on the bold and title formats, which differ from the default
            // font.
            if (fontId != 0)
            {
                w.WriteAttributeString("applyFont", "1");
            }
            w.WriteEndElement();
        }
    }

    private static void Worksheet(XmlWriter w, ReportDocumentDto report, bool rightToLeft)
    {
        w.WriteStartElement("worksheet", MainNamespace);
        // sheetViews must come before sheetData in the worksheet's element order.
        if (rightToLeft)
        {
            w.WriteStartElement("sheetViews", MainNamespace);
            w.WriteStartElement("sheetView", MainNamespace);
            w.WriteAttributeString("rightToLeft", "1");
            w.WriteAttributeString("workbookViewId", "0");
            w.WriteEndElement();
            w.WriteEndElement();
        }

        w.WriteStartElement("sheetData", MainNamespace);
        var row = 0;
        // Layout with filters: row 1 title, 2 period, 3 filters, 4 left blank by the bare
        // increment, 5 headers, data from 6. Without filters, headers land on row 4.
        Row(w, ++row, [new ReportCellDto(report.Title)], TitleStyle);
        Row(w, ++row, [new ReportCellDto(report.PeriodLabel)], 0);
        if (report.FilterLabels.Count > 0)
        {
            Row(w, ++row, [new ReportCellDto(string.Join(" ; ", report.FilterLabels))], 0);
        }
        row++;
        Row(w, ++row, report.ColumnHeaders.Select(h => new ReportCellDto(h)).ToList(), BoldStyle);
        foreach (var cells in report.Rows)
        {
            Row(w, ++row, cells, 0);
        }
        // The totals row is written only when the report has total cells.
        if (report.TotalCells.Count > 0)
        {
            Row(w, ++row, report.TotalCells, BoldStyle);
        }
        w.WriteEndElement();

        w.WriteEndElement();
    }

    private static void Row(XmlWriter w, int rowNumber, IReadOnlyList<ReportCellDto> cells, int style)
    {
        var rowText = rowNumber.ToString(CultureInfo.InvariantCulture);
        w.WriteStartElement("row", MainNamespace);
        w.WriteAttributeString("r", rowText);
        for (var column = 0; column < cells.Count; column++)
        {
            var cell = cells[column];
            w.WriteStartElement("c", MainNamespace);
            // The cell reference is the column letters plus the row number, so column 27 of row 5
            // becomes AB5.
            w.WriteAttributeString("r", ColumnName(column) + rowText);
            if (style != 0)
            {
                w.WriteAttributeString("s", style.ToString(CultureInfo.InvariantCulture));
            }

            // Only numeric cells with a value become raw numbers. A numeric cell with no value
            // falls back to its text.
            if (cell.IsNumeric && cell.Value is { } value)
            {
                w.WriteElementString("v", MainNamespace, value.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                w.WriteAttributeString("t", "inlineStr");
                w.WriteStartElement("is", MainNamespace);
                w.WriteStartElement("t", MainNamespace);
                // xml:space preserve keeps leading and trailing spaces in the text.
                w.WriteAttributeString("xml", "space", null, "preserve");
                w.WriteString(cell.Text);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }

    // 0 -> A, 25 -> Z, 26 -> AA...
    private static string ColumnName(int index)
    {
        // Letters come out as bijective base 26. For index 27, n=28 gives 'B', then n=1 gives 'A',
        // so the result is "AB".
        var name = string.Empty;
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
        {
            name = (char)('A' + ((n - 1) % 26)) + name;
        }
        return name;
    }

    // Noms de feuilles valides pour Excel : 31 caracteres, sans []:*?/\, non vides et distincts.
    private static IReadOnlyList<string> UniqueSheetNames(IEnumerable<string> requested)
    {
        var names = new List<string>();
        foreach (var raw in requested)
        {
            // A null name counts as empty. Forbidden characters become spaces, then surrounding
            // spaces and apostrophes are trimmed.
            var cleaned = new string((raw ?? string.Empty).Select(c => ForbiddenSheetNameCharacters.Contains(c) ? ' ' : c).ToArray())
                .Trim().Trim('\'');
            if (cleaned.Length == 0)
            {
                // A name left empty after cleaning becomes "Feuille".
                cleaned = "Feuille";
            }
            if (cleaned.Length > MaxSheetNameLength)
            {
                cleaned = cleaned[..MaxSheetNameLength];
            }

            var candidate = cleaned;
            // Duplicates are matched ignoring case and get " (2)", " (3)" and so on. The base is
            // cut so the result stays within 31 characters: with the 4-character tail " (2)", at
            // most 27 characters of the base remain. "Recettes" followed by "recettes" gives
            // "Recettes" and "recettes (2)".
            for (var suffix = 2; names.Contains(candidate, StringComparer.OrdinalIgnoreCase); suffix++)
            {
                var tail = $" ({suffix})";
                candidate = cleaned[..Math.Min(cleaned.Length, MaxSheetNameLength - tail.Length)] + tail;
            }
            names.Add(candidate);
        }
        return names;
    }
}
