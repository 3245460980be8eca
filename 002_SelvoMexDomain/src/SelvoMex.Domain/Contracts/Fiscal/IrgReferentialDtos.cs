namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>Une ligne de barème annuel (une tranche).</summary>
public sealed record IrgBracketRowDto(
    int Id,
    long LowerBoundCts,
    long? UpperBoundCts,
    double RatePercent,
    DateOnly StartDate,
    DateOnly? EndDate,
    bool IsInForce);

/// <summary>Une ligne de saisie du barème annuel (une tranche).</summary>
public sealed record IrgBracketLineRequest(
    long LowerBoundCts,
    long? UpperBoundCts,
    double RatePercent);

/// <summary>Demande de versement d'un nouveau barème annuel.</summary>
public sealed record SaveIrgScaleRequest(
    DateOnly StartDate,
    IReadOnlyList<IrgBracketLineRequest> Lines);

/// <summary>Une ligne du barème du salaire dérisoire.</summary>
public sealed record IrgSalaryStepDto(
    int Id,
    long FromCts,
    long? ToCts,
    long WithholdingCts,
    DateOnly StartDate,
    DateOnly? EndDate,
    bool IsInForce);

/// <summary>Demande d'import d'un barème du salaire dérisoire (fichier CSV).</summary>
public sealed record ImportIrgSalaryScaleRequest(
    DateOnly StartDate,
    string Csv);

/// <summary>Le référentiel fiscal RH lisible : paramètres, barèmes & salaire dérisoire.</summary>
public sealed record TaxReferentialDto(
    IReadOnlyList<TaxParameterRowDto> Parameters,
    IReadOnlyList<IrgBracketRowDto> AnnualBrackets,
    IReadOnlyList<IrgSalaryStepDto> SalarySteps);
