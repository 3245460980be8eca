/*
 * Encodes a value with Code128Encoder and paints its element widths as a 40 × 12 mm row, with the
 * encoded value printed beneath it in caption style. A value that cannot be encoded leaves the
 * container untouched.
 */
using SelvoMex.Printing.Barcode;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SelvoMex.Printing.Documents;

/// <summary>
/// Paints a <see cref="Code128Symbol" /> with its human-readable value beneath it.
/// </summary>
public static class BarcodeRenderer
{
    public static void Compose(IContainer container, string? value)
    {
        ArgumentNullException.ThrowIfNull(container);

        var symbol = Code128Encoder.TryEncode(value);
        if (symbol is null)
        {
            return;
        }

        container.ContentFromLeftToRight().Column(column =>
        {
            column.Item().Width(40, Unit.Millimetre).Height(12, Unit.Millimetre).Row(row =>
            {
                for (var index = 0; index < symbol.ElementWidths.Count; index++)
                {
                    // Each cell gets a share of the 40 mm equal to its element width over the
                    // total, so widths 2, 1, 1 give cells of 20, 10 and 10 mm. Odd-indexed cells
                    // stay blank and form the spaces.
                    var cell = row.RelativeItem(symbol.ElementWidths[index]);

                    // Even-indexed cells are bars in the symbol's own geometry.
                    if (index % 2 == 0)
                    {
                        cell.Background(Colors.Black);
                    }
                }
            });

            column.Item().PaddingTop(1, Unit.Millimetre).Width(40, Unit.Millimetre).AlignCenter()
                .DefaultTextStyle(DocumentTheme.LatinParagraph)
                .Text(symbol.Value).FontSize(DocumentTheme.CaptionSize).FontColor(DocumentTheme.TextSecondary);
        });
    }
}
