namespace SelvoMex.Domain.Abstractions;

/// <summary>
/// Creation and last-update audit columns, stored in UTC.
/// Implemented by the main entities (objective 9.4.4, R-Limites-2 to R-Limites-9).
/// </summary>
public interface IAuditable
{
    /// <summary>Creation timestamp, in UTC, assigned by the save pipeline.</summary>
    DateTime CreatedAtUtc { get; set; }

    /// <summary>User who created the row; <c>null</c> when that user no longer exists.</summary>
    int? CreatedByUserId { get; set; }

    /// <summary>Last-update timestamp, in UTC; <c>null</c> until the first update.</summary>
    DateTime? UpdatedAtUtc { get; set; }

    /// <summary>User who last updated the row; <c>null</c> when that user no longer exists.</summary>
    int? UpdatedByUserId { get; set; }
}
