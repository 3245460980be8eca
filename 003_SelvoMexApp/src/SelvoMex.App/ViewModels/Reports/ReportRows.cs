/*
 * Defines immutable display rows for four reports, where each record pairs formatted text with the
 * raw value it was built from. Only the receivables row has a factory: From turns a debtor DTO
 * into text using ReportText, ReportRowFormat and the localization service. It keeps the
 * unformatted phone and day count beside their display forms. The other three records carry no
 * logic of their own.
 */
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Payments;
using SelvoMex.Domain.Contracts.Reports;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>Строка отчёта <c>Payments.FindDebtors</c>.</summary>
public sealed record ReceivableRow(
    int PatientId,
    string FullName,
    string Phone,
    // Сырой телефон без форматирования.
    string RawPhone,
    string BalanceText,
    decimal BalanceValue,
    string LastPaymentText,
    string AgeText,
    // Сырое число дней; AgeText лишь выводится.
    int AgeDays,
    // Подпись корзины давности.
    string BucketLabel,
    // Корзина «Самый старый».
    bool IsOldest)
{
    /// <summary>
    /// Balance cents become both display text and a decimal value. The last payment is shifted to
    /// local time before its date is taken, and shows a dash when absent. IsOldest is true only for
    /// the Over90 bucket.
    /// </summary>
    internal static ReceivableRow From(ReceivableRowDto row, LocalizationService localization)
    {
        // Both arguments are dereferenced below, so null fails early here.
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(localization);

        return new ReceivableRow(
            row.PatientId,
            row.FullName,
            FormatPhone(row.Phone),
            row.Phone,
            ReportText.Money(row.BalanceCts),
            ReportText.MoneyValue(row.BalanceCts),
            row.LastPaymentAt is { } paidAt
                ? ReportText.Date(DateOnly.FromDateTime(paidAt.ToLocalTime()))
                : "—",
            // Возраст долга выводится числом дней.
            ReportRowFormat.Count(row.AgeDays),
            row.AgeDays,
            // Корзину к записи подаёт отчёт; подпись берётся из словаря локализации.
            localization.GetString($"Payments_Debtors_Bucket_{row.Bucket}"),
            row.Bucket == DebtAgeBucket.Over90);
    }

    /// <summary>
    /// Only a value of exactly ten characters is split into 4-2-2-2 groups, e.g. "5512345678"
    /// becomes "5512 34 56 78". Digits are not checked, and any other length or a blank value goes
    /// through ReportRowFormat.Or unchanged.
    /// </summary>
    private static string FormatPhone(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Length != 10
            ? ReportRowFormat.Or(value)
            : $"{value[..4]} {value.Substring(4, 2)} {value.Substring(6, 2)} {value[8..]}";
}

/// <summary>Строка отчёта <c>NewPatientsByPeriod</c>.</summary>
public sealed record NewPatientsRow(
    string PeriodLabel,
    string TotalText,
    int Total,
    string MaleText,
    string FemaleText,
    string ChildText,
    string CumulativeText,
    int Cumulative);

/// <summary>Строка отчёта <c>ActMixByCategory</c>.</summary>
public sealed record ActMixRow(
    string CategoryLabel,
    string CountText,
    int Count,
    string ShareText,
    string BilledText,
    decimal BilledValue,
    string ColorHex);

/// <summary>Строка отчёта <c>NoShowsByPractitioner</c>.</summary>
public sealed record NoShowRow(
    string PractitionerName,
    string PeriodLabel,
    string HonoredText,
    int Honored,
    string NoShowText,
    int NoShow,
    string CancelledText,
    string RateText);
