namespace SelvoMex.Domain.Abstractions;

/// <summary>
/// Soft-delete contract; deletion never physically removes a business row
/// (R-Limites-6, R-Limites-7). Implemented by the main entities (objective 9.4.4).
/// </summary>
public interface ISoftDeletable
{
    /// <summary>Whether the entity has been removed from normal lists.</summary>
    bool IsDeleted { get; set; }

    /// <summary>Deletion timestamp, in UTC; <c>null</c> while the entity is active.</summary>
    DateTime? DeletedAtUtc { get; set; }

    /// <summary>User who performed the deletion; <c>null</c> when that user no longer exists.</summary>
    int? DeletedByUserId { get; set; }
}
