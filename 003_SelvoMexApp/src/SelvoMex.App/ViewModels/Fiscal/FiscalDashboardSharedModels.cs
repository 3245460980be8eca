using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Enums;
using System;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>
/// Ligne d'échéance du bloc « Échéancier fiscal ».
///
/// Le libellé est choisi selon la langue courante et le texte de délai est
/// localisé (<c>DaysUntilDue &lt; 0</c> = en retard, <c>== 0</c> = à échéance aujourd'hui).
/// </summary>
public sealed record FiscalDeadlineRow(string Label, string DueDateText, bool IsOverdue, string DelayText)
{
    /// <summary>
    /// Construit la ligne à partir d'une échéance fiscale, dans la langue courante
    /// de l'UI. <c>DelayText</c> est directement affichable sans traduction supplémentaire.
    /// </summary>
    public static FiscalDeadlineRow From(FiscalDeadlineDto dto, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ArgumentNullException.ThrowIfNull(localization);

        // Any language other than Arabic gets the French label.
        var label = localization.CurrentLanguage == Language.Ar ? dto.LabelAr : dto.LabelFr;
        // This comes from the status alone, so a past due date with another status gets late text
        // but IsOverdue is false.
        var isOverdue = dto.Status == FiscalEventStatus.Overdue;

        string delayText;
        // Done is tested first, so a completed deadline never shows late or today text, whatever
        // DaysUntilDue is.
        if (dto.Status == FiscalEventStatus.Done)
            delayText = localization.GetString("Fiscal_Calendar_StatusDone");
        else if (dto.DaysUntilDue < 0)
            delayText = localization.GetFormattedString("Fiscal_Calendar_StatusLate", -dto.DaysUntilDue);
        else if (dto.DaysUntilDue == 0)
            delayText = localization.GetString("Fiscal_Calendar_StatusToday");
        else
            delayText = localization.GetFormattedString("Fiscal_Calendar_StatusIn", dto.DaysUntilDue);

        return new FiscalDeadlineRow(
            label,
            dto.DueDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture),
            isOverdue,
            delayText);
    }
}
