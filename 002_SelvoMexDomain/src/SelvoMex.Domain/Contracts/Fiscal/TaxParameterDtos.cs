/*
 * Immutable tax-parameter records: a row view with id, end date and in-force flag, and a save
 * request without those three.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record TaxParameterRowDto(
    int Id,
    string Code,
    decimal Value,
    TaxParameterUnit Unit,
    DateOnly StartDate,
    DateOnly? EndDate,
    string? Comment,
    bool IsInForce);

public sealed record SaveTaxParameterRequest(
    string Code,
    decimal Value,
    TaxParameterUnit Unit,
    DateOnly StartDate,
    string? Comment);
