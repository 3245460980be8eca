using System;

namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>Stage 4 (S4.A4, 24.4) — маркиране: подадена (FiledDate) или платена (PaidDate).</summary>
public sealed record MarkDeclarationRequest(DateOnly? Date);
