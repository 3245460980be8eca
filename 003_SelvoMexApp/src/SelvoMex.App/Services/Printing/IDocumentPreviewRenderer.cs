using System.Collections.Generic;
using System.Windows.Media.Imaging;

using SelvoMex.Domain.Contracts.Documents;

namespace SelvoMex.App.Services.Printing;

/// <summary>RL-19-06: one in-memory certified-looking pass at desktop scale (not an on-disk PDF try). Independent copy of <c>IDocumentRenderer</c>'s paint on purpose — the preview stays a free arrangement of the same certified payload (page size included), with the explicit FR/AR decision.</summary>
public interface IDocumentPreviewRenderer
{
    /// <summary>
    /// RL-19-06: renders the document once per paper page (`DocumentPayloadDto.PageCount`) as WPF bitmaps, in RAM only — preview and image printing reuse these bytes without re-rendering or writing a file; releasing the returned sources stops the preview's memory accumulation at the renderer boundary. The caller degrades to the generated PDF when this throws.
    /// </summary>
    IReadOnlyList<BitmapSource> RenderPages(DocumentPayloadDto payload, byte[]? logo);

    /// <summary>
    /// Renders the document as the PDF bytes required by the combination printing (test D3, «tempérée plutôt que compensée»).
    /// </summary>
    byte[] RenderPdf(DocumentPayloadDto payload, byte[]? logo);
}
