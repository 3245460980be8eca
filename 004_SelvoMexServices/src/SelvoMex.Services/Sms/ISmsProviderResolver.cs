/*
 * Exposes whether an SMS provider is available, the current provider or null, and an async probe
 * that returns its status.
 */
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Sms;

namespace SelvoMex.Services.Sms;

public interface ISmsProviderResolver
{
    bool IsAvailable { get; }

    ISmsProvider? Current { get; }

    Task<SmsProviderStatusDto> ProbeAsync(CancellationToken cancellationToken = default);
}
