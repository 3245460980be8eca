using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Settings;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// The UI-layer bridge from a finished report dataset to a printable document payload.
/// </summary>
internal static class ReportDocumentComposer
{
    /// <summary>
    /// One shared instance for every payload: all text fields blank and IsComplete false, so each
    /// report payload carries a cabinet block marked incomplete.
    /// </summary>
    private static readonly CabinetIdentityDto PlaceholderCabinet = new(
        NameFr: string.Empty,
        NameAr: string.Empty,
        PractitionerLineFr: string.Empty,
        PractitionerLineAr: string.Empty,
        AddressFr: string.Empty,
        AddressAr: string.Empty,
        Phone: string.Empty,
        Phone2: string.Empty,
        Email: string.Empty,
        LogoPath: string.Empty,
        IsComplete: false,
        Fiscal: new CabinetFiscalIdentityDto(string.Empty, string.Empty, string.Empty));

    /// <summary>
    /// Wraps one finished dataset in a document payload. The cabinet block is a
    /// placeholder.
    /// </summary>
    /// <param name="report">The catalogue-shaped dataset.</param>
    /// <param name="localization">The language source.</param>
    /// <returns>The payload.</returns>
    internal static DocumentPayloadDto ToPayload(
        ReportDocumentDto report,
        LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(localization);
        // A report is not a numbered document: no number, no document id, never a duplicate.
        // Language is read at call time, so a later language switch needs a new payload.
        return new DocumentPayloadDto(
            Type: DocumentType.Report,
            Language: localization.CurrentLanguage,
            Number: string.Empty,
            IsDuplicate: false,
            DocumentId: null,
            Cabinet: PlaceholderCabinet,
            Report: report);
    }
}
