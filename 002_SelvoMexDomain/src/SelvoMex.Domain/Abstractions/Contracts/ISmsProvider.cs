namespace SelvoMex.Domain.Abstractions;

/// <summary>
/// Low-level gateway to the external SMS service (impl-decisions §5.2 #41).
/// This interface only hands a number + text to the provider.
/// </summary>
public interface ISmsProvider
{
    /// <summary>Dispatches one message to the provider.</summary>
    /// <param name="number">Recipient in the standard national format (R-SMS-131).</param>
    /// <param name="text">Message text, already rendered and checked against the segment budget.</param>
    /// <param name="cancellationToken">Cancels the dispatch.</param>
    Task SendAsync(string number, string text, CancellationToken cancellationToken = default);

    /// <summary>Reads the provider's credit balance in currency units (money never via double).</summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    /// <returns>The balance, or <c>null</c> when the provider does not answer.</returns>
    Task<decimal?> GetBalanceAsync(CancellationToken cancellationToken = default);
}
