namespace SelvoMex.App.ViewModels.Reports;

/// <summary>One profit-and-loss row: each amount as text and as a plain value.</summary>
public sealed record ProfitRow(
    string PeriodLabel,
    string RevenueText,
    decimal RevenueValue,
    string ExpenseText,
    decimal ExpenseValue,
    string ProfitText,
    decimal ProfitValue,
    string CumulativeText,
    decimal CumulativeValue,
    bool IsLoss);
