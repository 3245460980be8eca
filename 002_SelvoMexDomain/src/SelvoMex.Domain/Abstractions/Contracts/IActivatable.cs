namespace SelvoMex.Domain.Abstractions;

/// <summary>Catalogue active/inactive flag; inactivity is immediate (R-Limites-11).</summary>
public interface IActivatable
{
    /// <summary>Whether the entry is selectable; backend checks re-read it at action time.</summary>
    bool IsActive { get; set; }
}
