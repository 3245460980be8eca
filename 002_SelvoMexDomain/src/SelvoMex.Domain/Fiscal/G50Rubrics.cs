namespace SelvoMex.Domain.Fiscal;

/// <summary>
/// Rubric codes of the monthly tax declaration (TAO-012-R2, M03.EP03), carried on
/// <c>TaxDeclarationLine.RubricCode</c>. Centralising them keeps the estimator, the service and the tests
/// from falling out of step.
/// </summary>
public static class G50Rubrics
{
    /// <summary>
    /// Compared ordinally by DisplayOrder and IsVatRubric, so case matters.
    /// </summary>
    public const string Turnover = "CA_ACTES";
    public const string VatCollected = "TVA_COLLECTEE";
    public const string VatDeductible = "TVA_DEDUCTIBLE";
    public const string VatPrecompte = "TVA_PRECOMPTE";
    public const string VatNet = "TVA_NETTE";

    /// <summary>
    /// The VAT credit the previous period carried forward rather than owed.
    /// </summary>
    public const string VatCarryForward = "TVA_CREDIT";

    /// <summary>
    /// These three sit outside IsVatRubric.
    /// </summary>
    public const string GrossSalaries = "SAL_BRUT";
    public const string IrgWithheld = "IRG_SALAIRES";
    public const string StampDuty = "DROIT_TIMBRE";
    public const string Total = "TOTAL";

    /// <summary>
    /// The print order of the lines, matching the G50's structure: turnover, the VAT block, then
    /// salaries, withholding and stamp. A line of an unknown code sorts last, so the printed order
    /// stays stable even then.
    /// </summary>
    public static int DisplayOrder(string? rubricCode) =>
        rubricCode is not null && Order.TryGetValue(rubricCode, out var position)
            ? position
            : int.MaxValue;

    /// <summary>
    /// True for every rubric of the TVA block, the turnover it rests on and the carry-forward included.
    /// </summary>
    public static bool IsVatRubric(string? rubricCode) =>
        rubricCode == Turnover
        || rubricCode == VatCollected
        || rubricCode == VatDeductible
        || rubricCode == VatPrecompte
        || rubricCode == VatNet
        || rubricCode == VatCarryForward;

    /// <summary>
    /// Steps of 10 leave room for a new rubric without renumbering. Unknown codes sort after Total
    /// at int.MaxValue.
    /// </summary>
    private static readonly Dictionary<string, int> Order = new(StringComparer.Ordinal)
    {
        [Turnover] = 10,
        [VatCollected] = 20,
        [VatDeductible] = 30,
        [VatPrecompte] = 40,
        [VatNet] = 50,
        [VatCarryForward] = 60,
        [GrossSalaries] = 70,
        [IrgWithheld] = 80,
        [StampDuty] = 90,
        [Total] = 100,
    };
}
