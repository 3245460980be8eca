/*
 * Immutable record bundling a dated period's revenue, expense and net totals with
 * expense-by-category and revenue-by-method breakdowns.
 */
using SelvoMex.Domain.Enums;
using System;
using System.Collections.Generic;

namespace SelvoMex.Domain.Contracts.Documents;

public sealed record StockPeriodReportDocumentDto(
    DateOnly From, DateOnly To, long RevenueCts, long ExpenseCts, long NetCts,
    IReadOnlyList<StockPeriodCategoryDto> ExpensesByCategory,
    IReadOnlyList<StockPeriodMethodDto> RevenuesByMethod,
    DateOnly IssuedOn);
