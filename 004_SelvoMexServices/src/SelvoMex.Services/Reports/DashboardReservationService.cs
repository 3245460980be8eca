/*
 * Pairs a calendar day with that day's total amount as a whole number.
 */
using System;
using SelvoMex.Domain.Contracts.Reports;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Reports
{
    public sealed record DailyTotal(DateOnly Day, long AmountCts);
}
