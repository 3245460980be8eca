namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>
/// Ligne d'export analytique des ecritures.
/// </summary>
public sealed record FiscalExportRowDto(
    DateOnly Date,
    string Label,
    string? Reference,
    string Category,
    long AmountCts,
    long? VatCts,
    bool IsDeductible);

/// <summary>
/// Export des immobilisations et amortissements.
/// </summary>
public sealed record FiscalExportAssetDto(
    string Label,
    DateOnly AcquisitionDate,
    long AmountCts,
    int DurationYears,
    bool IsDisposed);

/// <summary>
/// Export de la paie et des charges sociales.
/// </summary>
public sealed record FiscalExportPayslipDto(
    string EmployeeName,
    int Year,
    int Month,
    long GrossCts,
    long CnasEmployeeCts,
    long CnasEmployerCts,
    long IrgWithheldCts,
    long NetPayCts);

/// <summary>
/// Export des declarations fiscales.
/// </summary>
public sealed record FiscalExportDeclarationDto(
    int Id,
    SelvoMex.Domain.Enums.DeclarationType Type,
    string PeriodKey,
    SelvoMex.Domain.Enums.DeclarationStatus Status,
    long TotalCts,
    int? DocumentId);
