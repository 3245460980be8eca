using System.Globalization;
using SelvoMex.Domain.Contracts.Billing;
using SelvoMex.Domain.Contracts.Documents;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// Desktop billing client: lists a patient's billable acts, generates a quote for a treatment
/// plan, and issues an invoice. Every call rides the shared ApiClient.
/// </summary>
public sealed class BillingApiClient : IBillingApiClient
{
    private const string BaseRoute = "/api/billing";

    private readonly ApiClient _api;

    public BillingApiClient(ApiClient api)
    {
        _api = api;
    }

    /// <summary>A patient's billable acts.</summary>
    public Task<IReadOnlyList<BillableActRowDto>> GetBillableActsAsync(int patientId,
        CancellationToken cancellationToken = default)
    {
        // Formatting under the invariant culture keeps the patient id in the route independent of
        // the user's culture settings.
        return _api.GetAsync<IReadOnlyList<BillableActRowDto>>(
            string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/patient/{patientId}/billable-acts"),
            cancellationToken);
    }

    public Task<QuoteDocumentDto> GenerateQuoteAsync(int treatmentPlanId,
        CancellationToken cancellationToken = default)
    {
        // This POST carries no body; the treatment plan id travels only in the route.
        return _api.PostAsync<QuoteDocumentDto>(
            string.Create(CultureInfo.InvariantCulture, $"{BaseRoute}/quotes/{treatmentPlanId}"),
            cancellationToken);
    }

    public Task<InvoiceDocumentDto> CreateInvoiceAsync(CreateInvoiceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Only constant text goes into this route, so no culture-specific formatting is involved.
        return _api.PostAsync<CreateInvoiceRequest, InvoiceDocumentDto>(
            $"{BaseRoute}/invoices", request, cancellationToken);
    }
}
