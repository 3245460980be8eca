/*
 * Pairs the fiscal profile marked active, which may be null, with a list of profile versions.
 */
using System.Collections.Generic;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record FiscalProfileListDto(FiscalProfileDto? Active, IReadOnlyList<FiscalProfileDto> Versions);
