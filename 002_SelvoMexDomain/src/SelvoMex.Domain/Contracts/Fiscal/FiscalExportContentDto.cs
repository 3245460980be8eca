/*
 * Immutable record bundling the export data for one From–To range, with an IsFullyClosed flag.
 * Revenues and Expenses share the FiscalExportRowDto shape, while assets, payslips and
 * declarations each use their own row type.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Fiscal;

public sealed record FiscalExportContentDto(
    DateOnly From,
    DateOnly To,
    bool IsFullyClosed,
    IReadOnlyList<FiscalExportRowDto> Revenues,
    IReadOnlyList<FiscalExportRowDto> Expenses,
    IReadOnlyList<FiscalExportAssetDto> Assets,
    IReadOnlyList<FiscalExportPayslipDto> Payslips,
    IReadOnlyList<FiscalExportDeclarationDto> Declarations);
