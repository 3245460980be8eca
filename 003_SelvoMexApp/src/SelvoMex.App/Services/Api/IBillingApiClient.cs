using SelvoMex.Domain.Contracts.Billing;
using SelvoMex.Domain.Contracts.Documents;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// The front-desk billing cockpit's data path: per-patient unbilled-act worklist, quote
/// generation and direct invoicing.
/// </summary>
public interface IBillingApiClient
{
    /// <summary>
    /// The unbilled-act worklist of one patient, each row awaiting a quote or an invoice.
    /// </summary>
    Task<IReadOnlyList<BillableActRowDto>> GetBillableActsAsync(int patientId, CancellationToken cancellationToken = default);

    /// <summary>Generates the quote of one treatment plan.</summary>
    Task<QuoteDocumentDto> GenerateQuoteAsync(int treatmentPlanId, CancellationToken cancellationToken = default);

    /// <summary>Creates one invoice over the selected worklist lines.</summary>
    Task<InvoiceDocumentDto> CreateInvoiceAsync(CreateInvoiceRequest request, CancellationToken cancellationToken = default);
}
