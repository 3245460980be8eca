/*
 * Builds one display line of the revenue journal from an entry DTO. The From factory null-checks
 * the localisation service and the DTO before the private constructor copies the identifiers and
 * flags. Dates, times, amounts, method, practitioner, patient and label are pre-formatted as text.
 */
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Revenues;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>
/// One line of the journal pane (proposal 7 §4.1).
/// </summary>
public sealed class RevenueRow
{
    private RevenueRow(LocalizationService localization, RevenueEntryDto dto)
    {
        Id = dto.Id;
        PaymentId = dto.PaymentId;
        PatientId = dto.PatientId;
        AmountCts = dto.AmountCts;
        IsLocked = dto.IsLocked;
        // An entry with no linked payment is treated as manual.
        IsManual = dto.PaymentId is null;
        IsNegative = dto.AmountCts < 0;

        Time = RevenueText.FormatTime(dto.RecordedAtLocal);
        Date = RevenueText.FormatDate(dto.EntryDate);
        Amount = RevenueText.FormatAmountDa(localization, dto.AmountCts);
        Method = RevenueText.FormatMethod(localization, dto.Method);
        Practitioner = RevenueText.FormatPractitioner(localization, dto.PractitionerName);
        // A missing patient name shows the localised no-value text instead.
        Patient = dto.PatientName ?? localization.GetString("Common_NoValue");

        // A reversal keeps its label behind a localised prefix and a dash, for example "<reversal
        // text> — <label>".
        Label = dto.IsReversal
            ? localization.GetString("Revenues_Label_Reversal") + " — " + dto.Label
            : dto.Label;
    }

    public int Id { get; }
    public int? PaymentId { get; }
    public int? PatientId { get; }
    public long AmountCts { get; }
    public bool IsLocked { get; }
    public bool IsManual { get; }
    public bool IsNegative { get; }

    public string Time { get; }
    public string Date { get; }
    public string Label { get; }
    public string Patient { get; }
    public string Practitioner { get; }
    public string Method { get; }
    public string Amount { get; }

    public static RevenueRow From(LocalizationService localization, RevenueEntryDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new RevenueRow(localization, dto);
    }
}
