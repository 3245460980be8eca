namespace SelvoMex.Domain.Entities;

/// <summary>Wilaya (division administrative), donnée de référence ; l'identifiant est le code officiel.</summary>
public class Wilaya
{
    public int Id { get; set; }

    public string NameFr { get; set; } = string.Empty;

    public string NameAr { get; set; } = string.Empty;
}
