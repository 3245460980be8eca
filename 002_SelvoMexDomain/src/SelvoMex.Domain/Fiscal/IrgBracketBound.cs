namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// One progressive-scale band in minor units (integer cents). The band
/// covers annual base amounts greater than <see cref="LowerBoundCts"/>
/// and up to <see cref="UpperBoundCts"/>; <c>null</c> — the schedule's
/// last band — is unbounded.
/// </summary>
public readonly record struct IrgBracketBound(long LowerBoundCts, long? UpperBoundCts, double RatePercent);
