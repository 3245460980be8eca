/*
 * Fetches the revenue report and exports PDFs through the versioned reports routes.
 * GetRevenueAsync turns a ReportQueryDto into a query string and sends a GET. ApiException rejects
 * non-success responses, and the JSON body is then read into a ReportPayloadDto. ExportPdfAsync
 * posts the document as JSON and returns the raw response bytes without parsing them. Read turns a
 * null body, or content that cannot be read as JSON, into an ApiException that carries the
 * response status code.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Contracts.Reports;

namespace SelvoMex.App.Services.Api;

/// <summary>
/// The reports API, backed by <c>/api/v1/reports</c>.
/// </summary>
public sealed class ReportsApiClient(HttpClient http) : IReportsApiClient
{
    /// <summary>
    /// A null client fails at construction, so neither request method needs to check _http again.
    /// </summary>
    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));

    /// <inheritdoc />
    public async Task<ReportPayloadDto> GetRevenueAsync(ReportQueryDto query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);

        using HttpResponseMessage response = await _http
            .GetAsync($"api/v1/reports/revenue?{ToQueryString(query)}", cancellationToken)
            .ConfigureAwait(false);

        // The status is checked before the body is read, so an error response is never parsed as a
        // report payload.
        await ApiException.ThrowIfUnsuccessfulAsync(response, cancellationToken).ConfigureAwait(false);

        return await Read<ReportPayloadDto>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<byte[]> ExportPdfAsync(ReportDocumentDto document, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(document);

        using HttpResponseMessage response = await _http
            .PostAsJsonAsync("api/v1/reports/pdf", document, cancellationToken)
            .ConfigureAwait(false);

        await ApiException.ThrowIfUnsuccessfulAsync(response, cancellationToken).ConfigureAwait(false);

        // The body is returned byte for byte, because the PDF is binary and not JSON.
        return await response.Content
            .ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    // ------------------------------------------------------------------
    //  Helpers
    // ------------------------------------------------------------------

    private static string ToQueryString(ReportQueryDto query)
    {
        // These three keys are always sent, followed by tab, so the shortest string is
        // "from=…&to=…&granularity=…&tab=…".
        List<string> parts =
        [
            $"from={query.From:yyyy-MM-dd}",
            $"to={query.To:yyyy-MM-dd}",
            $"granularity={query.Granularity}",
        ];

        // Optional keys follow in this fixed order and are left out when their value is null.
        AddIfSet(parts, "periodFrom", query.PeriodFrom?.ToString("yyyy-MM-dd"));
        AddIfSet(parts, "periodTo", query.PeriodTo?.ToString("yyyy-MM-dd"));
        parts.Add($"tab={query.Tab}");
        AddIfSet(parts, "methodId", query.MethodId);
        AddIfSet(parts, "practitionerId", query.PractitionerId);
        AddIfSet(parts, "category", query.Category?.ToString());
        AddIfSet(parts, "debtAge", query.DebtAge?.ToString());
        AddIfSet(parts, "patientId", query.PatientId);
        AddIfSet(parts, "senderDoctorId", query.SenderDoctorId);
        AddIfSet(parts, "workOrderStatus", query.WorkOrderStatus?.ToString());
        AddIfSet(parts, "salespersonId", query.SalespersonId);

        // The keys are joined with '&' and carry no leading '?', because GetRevenueAsync writes
        // the '?' itself.
        return string.Join('&', parts);
    }

    /// <summary>
    /// Only null is skipped. A non-null value such as an empty string still produces "key=".
    /// </summary>
    private static void AddIfSet(List<string> parts, string key, object? value)
    {
        if (value is not null)
        {
            // The value is formatted by string interpolation, so enums appear as their member
            // names.
            parts.Add($"{key}={value}");
        }
    }

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A body that deserializes to null, such as a JSON "null", is turned into an
            // ApiException carrying the response status.
            return await response.Content
                .ReadFromJsonAsync<T>(ApiJson.Options, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new ApiException((HttpStatusCode)response.StatusCode);
        }
        catch (NotSupportedException ex)
        {
            // ReadFromJsonAsync throws NotSupportedException when the content type is not JSON. It
            // is wrapped here, and other exceptions such as JsonException propagate unchanged.
            throw new ApiException((HttpStatusCode)response.StatusCode, innerException: ex);
        }
    }
}
