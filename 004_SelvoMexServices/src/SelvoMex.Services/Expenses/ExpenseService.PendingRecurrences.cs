/*
 * Lists recurrence reminders that are due, each paired with its active recurring expense template.
 * One query reads active, undone recurrence reminders due today or earlier; a second loads only
 * the active templates they point to. The two results are then joined in memory and sorted.
 */
using SelvoMex.Domain.Contracts.Expenses;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Expenses;

/// <summary>
/// Lectures de l'etat courant des depenses : liste filtree, detail,
/// referentiels pour les formulaires, recurrences en attente.
/// </summary>
public sealed partial class ExpenseService : IExpenseService
{
    public async Task<IReadOnlyList<PendingRecurrenceDto>> GetPendingRecurrencesAsync(CancellationToken cancellationToken = default)
    {
        var today = _clock.Today;

        // Rappels de recurrence dus (echeance ≤ aujourd'hui), actifs et non faits.
        var reminders = await _db.Reminders.AsNoTracking()
            .Where(r => r.IsActive && !r.IsDone
                        && r.LinkedEntityType == RecurrenceLinkType
                        && r.LinkedEntityId != null
                        && r.DueDate <= today)
            .Select(r => new { r.Id, r.DueDate, TemplateId = r.LinkedEntityId!.Value })
            .ToListAsync(cancellationToken);

        // Returning here skips the template query when nothing is due.
        if (reminders.Count == 0)
        {
            return Array.Empty<PendingRecurrenceDto>();
        }

        // Distinct sends each template id once to the database, even when several reminders point
        // to it.
        var templateIds = reminders.Select(r => r.TemplateId).Distinct().ToList();
        var templates = await _db.RecurringExpenseTemplates.AsNoTracking()
            .Where(t => t.IsActive && templateIds.Contains(t.Id))
            .Select(t => new { t.Id, t.Label, t.AmountTtc, CategoryLabel = t.ExpenseCategory.LabelFr })
            .ToListAsync(cancellationToken);

        var result = new List<PendingRecurrenceDto>();
        // The inner join drops reminders whose template is inactive or missing. A template with
        // two due reminders yields two entries, and sorting by reminder id fixes the order when
        // due dates are equal.
        result.AddRange(reminders
            .Join(templates, r => r.TemplateId, t => t.Id, (r, t)
                => new PendingRecurrenceDto(r.Id, t.Id, t.Label, ExpenseLedger.ToCts(t.AmountTtc), t.CategoryLabel, r.DueDate))
            .OrderBy(p => p.DueDate)
            .ThenBy(p => p.ReminderId));
        return result;
    }
}
