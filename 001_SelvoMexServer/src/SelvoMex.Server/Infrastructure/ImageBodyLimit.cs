using Microsoft.AspNetCore.Http.Metadata;
namespace SelvoMex.Server.Infrastructure;
/// <summary>
/// Endpoint metadata koji opisuje najveći dozvoljeni request body za slike.
/// Host middleware ispod čita ovu vrijednost kao per-request limit.
/// </summary>
internal sealed record ImageBodyLimit(long? MaxRequestBodySize) : IRequestSizeLimitMetadata;
