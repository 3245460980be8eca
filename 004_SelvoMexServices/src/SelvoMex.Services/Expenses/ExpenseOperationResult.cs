namespace SelvoMex.Services.Expenses;

/// <summary>Outcome of an expense-ledger operation; a controlled message code
/// is carried in <see cref="ErrorCode"/>.</summary>
public record ExpenseOperationResult(ExpenseOperationStatus Status, string? ErrorCode = null)
{
    /// <summary>Operation status classification.</summary>
    public ExpenseOperationStatus Status { get; init; } = Status;

    /// <summary>Controlled message code when the operation is rejected or warns.</summary>
    public string? ErrorCode { get; init; } = ErrorCode;
}

/// <summary>Typed outcome carrying a value.</summary>
public sealed record ExpenseOperationResult<TValue>(
    ExpenseOperationStatus Status,
    TValue? Value = default,
    string? ErrorCode = null,
    string? ErrorArgument = null,
    string? Warning = null) : ExpenseOperationResult(Status, ErrorCode)
{
    /// <summary>Typed payload returned by a successful operation.</summary>
    public TValue? Value { get; init; } = Value;

    /// <summary>Detail argument of a structured error (e.g. the affected statement id).</summary>
    public string? ErrorArgument { get; init; } = ErrorArgument;

    /// <summary>Controlled warning code that still let the operation through.</summary>
    public string? Warning { get; init; } = Warning;
}
