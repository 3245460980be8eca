namespace SelvoMex.Domain.Entities;

/// <summary>
/// Compteur de numérotation par code et par année (ex. <c>FAC-2026-0001</c>).
/// </summary>
public class Sequence
{
    public int Id { get; set; }

    /// <summary>Code du registre (ex. <c>FAC</c>, <c>ORD</c>).</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>Année du registre ; <c>0</c> pour une numérotation continue (patients).</summary>
    public int Year { get; set; }

    /// <summary>Prochain numéro à attribuer.</summary>
    public int NextNumber { get; set; }
}
