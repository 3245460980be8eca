namespace SelvoMex.Domain.Contracts.Common;

/// <summary>
/// Algerian wilaya (province).
/// <para>
/// Read-only — Wilaya is reference data, not user-mutable.
/// </para>
/// </summary>
public sealed record WilayaDto(
    int    Id,
    string Code,
    string NameFr,
    string NameAr);
