namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Rubric codes of the annual tax and social dossier (TAO-012-R2, M03.EP04).
/// </summary>
public static class AnnualRubrics
{
    // Annual turnover - its own figure, never folded into the monthly G50 turnover.

    public const string AnnualTurnover = "CA_ANNUEL";

    /// <summary>
    /// These display between the profit and the annual IRG in the order due, forecast, complement,
    /// then the three instalments. That is not the order they are declared in here.
    /// </summary>
    public const string IfuDue = "IFU_DU";
    public const string IfuFirst = "IFU_T1";
    public const string IfuSecond = "IFU_T2";
    public const string IfuThird = "IFU_T3";
    public const string IfuForecast = "IFU_G12";
    public const string IfuComplement = "IFU_COMPLEMENT";

    public const string DeductibleCharges = "CHARGES";
    public const string Depreciation = "DOTATIONS";
    public const string NetProfit = "BENEFICE";

    /// <summary>Blank except under the IRG regime.</summary>
    public const string AnnualIrg = "IRG_ANNUEL";

    /// <summary>
    /// Shares the code "TOTAL" with G50Rubrics.Total, so the code alone does not tell the two
    /// dossiers apart.
    /// </summary>
    public const string Total = "TOTAL";

    /// <summary>
    /// Print order of the lines. A line of an unknown code sorts last, so derived output stays stable.
    /// </summary>
    public static int DisplayOrder(string? rubricCode) =>
        rubricCode is not null && Order.TryGetValue(rubricCode, out var position)
            ? position
            : int.MaxValue;

    /// <summary>
    /// Codes match case-sensitively, so a lowercase code sorts last. Steps of 10 leave room to
    /// insert a line without renumbering the others.
    /// </summary>
    private static readonly Dictionary<string, int> Order = new(StringComparer.Ordinal)
    {
        [AnnualTurnover] = 10,
        [DeductibleCharges] = 20,
        [Depreciation] = 30,
        [NetProfit] = 40,
        [IfuDue] = 50,
        [IfuForecast] = 60,
        [IfuComplement] = 70,
        [IfuFirst] = 80,
        [IfuSecond] = 90,
        [IfuThird] = 100,
        [AnnualIrg] = 110,
        [Total] = 120,
    };
}
