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
    private static readonly CabinetIdentityDto PlaceholderCabinet = new(
        Name: string.Empty,
        Address: string.Empty,
        Phone: null,
        Fax: null,
        Email: null,
        Website: null,
        AccountNumber: null,
        BankName: null,
        RelationNo: null,
        SerialMark: null,
        IsVatRegistered: false,
        Fiscal: null);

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
        return new DocumentPayloadDto(
            DocumentType: DocumentType.Report,
            Language: localization.CurrentLanguage,
            PaperMode: null,
            BillMissingPatientData: false,
            ShiftId: null,
            Cabinet: PlaceholderCabinet,
            Prescription: null,
            Appointment: null,
            MedicalCertificate: null,
            CareSheet: null,
            PaymentTicket: null,
            DebtorStatement: null,
            Quote: null,
            Invoice: null,
            WorkOrder: null,
            StockTake: null,
            StockPeriod: null,
            Report: report,
            null,
            null,
            null,
            null,
            false);
    }
}
