/*
 * Turns one export batch record into display text for an export history list: the date range, a
 * localized format label, the file path and the creation time in local time.
 */
using System.Globalization;

using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

public sealed record ExportHistoryRow(
    string PeriodText,
    string FormatText,
    string FilePath,
    string CreatedText)
{
    public static ExportHistoryRow From(ExportBatchRowDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);

        var period = $"{dto.From.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} — {dto.To.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}";
        var format = localization.GetString($"Fiscal_Exports_Format_{dto.Format}");
        // Stored in UTC and converted with the machine's time zone, so 14:00 UTC shows as 16:00 on
        // a UTC+2 machine.
        var created = dto.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

        return new ExportHistoryRow(period, format, dto.FilePath, created);
    }
}
