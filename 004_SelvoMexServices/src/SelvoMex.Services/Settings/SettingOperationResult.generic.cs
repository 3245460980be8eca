/*
 * Extends the non-generic settings result with a typed Value, passing status, error code and key
 * to the base.
 */
namespace SelvoMex.Services.Settings;

public sealed record SettingOperationResult<TValue>(
    SettingOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? SettingKey = null)
    : SettingOperationResult(Status, ErrorCode, SettingKey)
{
    /// <summary>
    /// Explicit property initialized from the positional parameter; init allows setting it only at
    /// construction or through with.
    /// </summary>
    public TValue? Value { get; init; } = Value;
}
