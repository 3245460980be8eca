using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Contracts.Revenues;

namespace SelvoMex.Domain.Contracts.Stock;

/// <summary>Result of GER-133 (PRD §4.3): revenue/expense/net for a date range, broken down.</summary>
public sealed record StockPeriodReportDto(
    DateOnly From,
    DateOnly To,
    long RevenueCts,
    long ExpenseCts,
    long NetCts,
    IReadOnlyList<ExpenseBreakdownDto> ExpensesByCategory,
    IReadOnlyList<MethodTotalDto> RevenuesByMethod);
