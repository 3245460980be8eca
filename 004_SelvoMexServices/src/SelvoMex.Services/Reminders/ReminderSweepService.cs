using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using SelvoMex.Services.Fiscal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Reminders;

/// <summary>
/// Balayage déclenché à l'ouverture de l'application. Il crée les notifications des rappels arrivés à échéance et réveille les notifications en différé. Il synchronise aussi les rappels-RDV et signale le dépassement du seuil IFU. Idempotent (clé métier : rappel ou titre).
/// </summary>
public sealed partial class ReminderSweepService
{
    private const string AppointmentLinkType = "Appointment";
    private const string FiscalEventDateFormat = "dd/MM/yyyy";
    private const int DismissedRetentionDays = 90;
    private const string MaxDaysWithoutBackupKey = "Backup.MaxDaysWithoutBackup";
    private const string DefaultLeadDaysKey = "Reminders.DefaultLeadDays";

    /// <summary>Rappel auto d'un RDV : la veille.</summary>
    private const int AppointmentLeadDays = 1;

    private readonly SelvoMexDbContext _db;
    private readonly IClock _clock;
    private readonly IEventBroadcaster _events;
    private readonly IFiscalEstimateService _estimates;
    private readonly ILogger<ReminderSweepService> _logger;
    private readonly List<ReminderDue> _pendingEvents = [];

    /// <summary>Crée le service.</summary>
    public ReminderSweepService(
        SelvoMexDbContext db,
        IClock clock,
        IEventBroadcaster events,
        IFiscalEstimateService estimates,
        ILogger<ReminderSweepService> logger)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(estimates);
        _db = db;
        _clock = clock;
        _events = events;
        _estimates = estimates;
        _logger = logger;
    }

    /// <summary>Balaye les règles de déclenchement, persiste les notifications nouvellement arrivées à échéance puis diffuse les événements de rappel. Une exception remonte à l'appelant.</summary>
    public async Task<int> SweepAsync(CancellationToken cancellationToken = default)
    {
        var today = _clock.Today;
        var now = _clock.UtcNow;

        // Closing runs before syncing. An appointment that is still in range is then reopened by
        // the sync in the same pass, with its due date realigned.
        await CloseAppointmentRemindersAsync(today, cancellationToken);
        await WakeSnoozedAsync(_clock.LocalNow, cancellationToken);
        await SyncAppointmentRemindersAsync(today, cancellationToken);
        // Reactivated appointment reminders are saved here too. The due-reminder query reads the
        // database untracked, so it would not see entities that are only added or modified in
        // memory.
        await _db.SaveChangesAsync(cancellationToken); // les rappels-RDV créés ici sont notifiés dans ce même passage
        // Every notification below is only added to the context. The final save stores them all,
        // together with the reminder, snooze and purge changes, in one call.
        var created = await NotifyDueRemindersAsync(today, now, cancellationToken);
        created += await NotifyLowStockAsync(now, cancellationToken);
        created += await NotifyOverdueInstallmentsAsync(today, now, cancellationToken);
        created += await NotifyStaleBackupAsync(today, now, cancellationToken);
        created += await NotifyFiscalEventsAsync(today, now, cancellationToken);
        created += await NotifyIfuThresholdAsync(today, now, cancellationToken);
        await PurgeDismissedAsync(now, cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);

        // Diffusion différée : aucune E/S avant l'enregistrement.
        foreach (var @event in _pendingEvents)
        {
            await _events.BroadcastAsync(@event, cancellationToken);
        }

        _pendingEvents.Clear();
        LogSweepCompleted(created);
        return created;
    }

    /// <summary>Réveille les notifications en différé dont l'heure est atteinte.</summary>
    private async Task WakeSnoozedAsync(DateTime localNow, CancellationToken cancellationToken)
    {
        // SnoozedUntil is compared with the local clock, not UTC.
        var snoozed = await _db.Notifications
            .Where(n => n.Status == NotificationStatus.Snoozed && n.SnoozedUntil != null && n.SnoozedUntil <= localNow)
            .ToListAsync(cancellationToken);

        foreach (var notification in snoozed)
        {
            notification.Status = NotificationStatus.Unread;
            notification.SnoozedUntil = null;
        }
    }

    /// <summary>Crée une notification par rappel actif, non terminé, arrivé à échéance, sans notification déjà vivante (Unread/Read/Snoozed) — la clé métier de l'idempotence étant RappelId.</summary>
    private async Task<int> NotifyDueRemindersAsync(DateOnly today, DateTime now, CancellationToken cancellationToken)
    {
        var candidates = await _db.Reminders
            .AsNoTracking()
            .Where(r => r.IsActive && !r.IsDone)
            .ToListAsync(cancellationToken);

        // The due rule is applied in memory to every active, not-done reminder.
        var due = candidates.Where(r => ReminderRules.IsDue(r.DueDate, r.LeadDays, today)).ToList();
        if (due.Count == 0)
        {
            return 0;
        }

        var dueIds = due.ConvertAll(r => r.Id);
        // Only non-dismissed notifications block a new one. If the user dismisses a notification
        // while its reminder is still due and not done, the next sweep creates another.
        var knownReminderIds = await _db.Notifications
            .Where(n => n.ReminderId != null && dueIds.Contains(n.ReminderId.Value) && n.Status != NotificationStatus.Dismissed)
            .Select(n => n.ReminderId!.Value)
            .ToListAsync(cancellationToken);
        var known = knownReminderIds.ToHashSet();

        var created = 0;
        foreach (var reminder in due.Where(r => !known.Contains(r.Id)))
        {
            _db.Notifications.Add(new Notification
            {
                ReminderId = reminder.Id,
                Category = reminder.Category,
                Title = reminder.Title,
                Status = NotificationStatus.Unread,
                RestrictedToRoles = ReminderRules.ResolveRestrictedRoles(reminder.Category),
                CreatedAtUtc = now,
            });
            created++;

            _pendingEvents.Add(new ReminderDue(
                Guid.NewGuid(),
                now,
                CorrelationId: Guid.Empty,
                reminder.Id,
                reminder.Category,
                reminder.Title,
                reminder.DueDate,
                reminder.LinkedEntityType,
                reminder.LinkedEntityId));
        }

        return created;
    }

    /// <summary>Crée (ou réactive) le rappel-auto d'un RDV à statut de planning actif se tenant dans les 2 prochains jours — RendezVous.ReminderOptIn est la source de vérité ; un rappel existant mais désynchronisé (IsDone, IsActive=false, DueDate) est réaligné.</summary>
    private async Task SyncAppointmentRemindersAsync(DateOnly today, CancellationToken cancellationToken)
    {
        var startOfToday = today.ToDateTime(TimeOnly.MinValue);
        // With a lead of 1 day and today being the 10th, the window is [10th 00:00, 12th 00:00),
        // which covers today and tomorrow only.
        var endOfHorizon = today.AddDays(AppointmentLeadDays + 1).ToDateTime(TimeOnly.MinValue);

        var active = await _db.Appointments
            .AsNoTracking()
            .Where(a => a.ReminderOptIn
                        && (a.Status == AppointmentStatus.Scheduled || a.Status == AppointmentStatus.Confirmed || a.Status == AppointmentStatus.Arrived)
                        && a.StartAt >= startOfToday && a.StartAt < endOfHorizon)
            .Select(a => new { a.Id, a.StartAt })
            .ToListAsync(cancellationToken);

        if (active.Count == 0)
        {
            return;
        }

        var activeIds = active.ConvertAll(a => a.Id);
        var existing = await _db.Reminders
            .Where(r => r.LinkedEntityType == AppointmentLinkType && r.LinkedEntityId != null
                        && activeIds.Contains(r.LinkedEntityId.Value))
            .ToListAsync(cancellationToken);

        var now = _clock.UtcNow;
        foreach (var appointment in active)
        {
            // The reminder falls due on the calendar day of the appointment. Its lead of one day
            // is applied through the due rule.
            var dueDate = DateOnly.FromDateTime(appointment.StartAt);
            var reminder = existing.Find(r => r.LinkedEntityId == appointment.Id);
            if (reminder is null)
            {
                _db.Reminders.Add(new Reminder
                {
                    Category = ReminderCategory.RendezVous,
                    Title = "RDV " + appointment.StartAt.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    DueDate = dueDate,
                    LeadDays = AppointmentLeadDays,
                    LinkedEntityType = AppointmentLinkType,
                    LinkedEntityId = appointment.Id,
                    CreatedAtUtc = now,
                });
            }
            else if (reminder.DueDate != dueDate || reminder.IsDone || !reminder.IsActive)
            {
                reminder.DueDate = dueDate;
                reminder.IsDone = false;
                reminder.IsActive = true;
                reminder.UpdatedAtUtc = now;
            }
        }
    }

    /// <summary>Ferme les rappels-auto RDV (IsDone=true) dont le RDV n'est plus à venir avec rappel demandé (statut terminal, opt-out, date passée ou RDV supprimé), et marque Dismissed les notifications liées.</summary>
    private async Task CloseAppointmentRemindersAsync(DateOnly today, CancellationToken cancellationToken)
    {
        var open = await _db.Reminders
            .Where(r => r.LinkedEntityType == AppointmentLinkType && r.IsActive && !r.IsDone)
            .ToListAsync(cancellationToken);

        if (open.Count == 0)
        {
            return;
        }

        // A reminder with no linked id maps to 0. It is closed unless an appointment with id 0
        // matches the filter.
        var ids = open.ConvertAll(r => r.LinkedEntityId.GetValueOrDefault());
        var stillAlive = await _db.Appointments
            .AsNoTracking()
            .Where(a => ids.Contains(a.Id) && a.ReminderOptIn &&
                        (a.Status == AppointmentStatus.Scheduled || a.Status == AppointmentStatus.Confirmed || a.Status == AppointmentStatus.Arrived)
                        && a.StartAt >= today.ToDateTime(TimeOnly.MinValue))
            .Select(a => a.Id)
            .ToListAsync(cancellationToken);
        var alive = stillAlive.ToHashSet();

        var now = _clock.UtcNow;
        // Close only requires the appointment to start today or later, with no upper bound. A
        // reminder for an appointment further than the sync window stays open.
        foreach (var reminder in open.Where(r => !alive.Contains(r.LinkedEntityId.GetValueOrDefault())))
        {
            reminder.IsDone = true;
            reminder.UpdatedAtUtc = now;
            // Closing a reminder also dismisses its live notifications, so a closed appointment
            // stops showing in the list.
            await DismissNotificationsOfAsync(reminder.Id, cancellationToken);
        }
    }

    /// <summary>Notifie les articles actifs à seuil strictement positif dont la quantité a atteint le seuil (seuil 0 ⇒ opt-out).</summary>
    private async Task<int> NotifyLowStockAsync(DateTime now, CancellationToken cancellationToken)
    {
        var lowItems = await _db.StockItems
            .AsNoTracking()
            .Where(i => i.IsActive && i.AlertThreshold > 0 && i.Quantity <= i.AlertThreshold)
            .Select(i => i.Name)
            .ToListAsync(cancellationToken);

        return await EnsureDirectNotificationsAsync(
            lowItems.ConvertAll(name => $"Stock bas — {name}"),
            ReminderCategory.TacheManuelle, now, isPersistent: false, restrictedToRoles: null, cancellationToken);
    }

    /// <summary>Notifie les échéances échues dont le planning n'est pas soldé et qu'aucun paiement ne recouvre.</summary>
    private async Task<int> NotifyOverdueInstallmentsAsync(DateOnly today, DateTime now, CancellationToken cancellationToken)
    {
        var late = await _db.Installments
            .AsNoTracking()
            .Where(i => i.DueDate < today
                        && !i.PaymentSchedule.IsClosed
                        && !_db.Payments.Any(p => p.InstallmentId == i.Id))
            .Select(i => new { i.Id, i.DueDate })
            .ToListAsync(cancellationToken);

        return await EnsureDirectNotificationsAsync(
            late.ConvertAll(i => $"Échéance dépassée — {i.DueDate.ToString(FiscalEventDateFormat, System.Globalization.CultureInfo.InvariantCulture)} (#{i.Id})"),
            ReminderCategory.TacheManuelle, now, isPersistent: false, restrictedToRoles: null, cancellationToken);
    }

    /// <summary>Notifie l'absence de toute sauvegarde réussie depuis le seuil configurable (Backup.MaxDaysWithoutBackup, 3 par défaut).</summary>
    private async Task<int> NotifyStaleBackupAsync(DateOnly today, DateTime now, CancellationToken cancellationToken)
    {
        // A missing, non-numeric, zero or negative setting falls back to 3 days.
        var maxDays = await ReadIntSettingAsync(MaxDaysWithoutBackupKey, fallback: 3, cancellationToken);
        // With maxDays = 3, a successful backup that started 3 days and 1 hour ago no longer
        // counts.
        var limit = now.AddDays(-maxDays);
        var hasRecent = await _db.Backups.AsNoTracking()
            .AnyAsync(b => b.Success && b.StartedAtUtc >= limit, cancellationToken);
        if (hasRecent)
        {
            return 0;
        }

        // Pas de sauvegarde réussie dans la fenêtre (premier démarrage compris) : alerte persistante.
        return await EnsureDirectNotificationsAsync(
            [$"Aucune sauvegarde réussie depuis {maxDays} jour(s)"],
            ReminderCategory.TacheManuelle,
            now, isPersistent: true, restrictedToRoles: ((int)UserRole.Admin).ToString(System.Globalization.CultureInfo.InvariantCulture), cancellationToken);
    }

    /// <summary>Marque en retard les échéances fiscales non réalisées dont la date est passée, puis notifie celles entrées dans leur fenêtre de rappel : notification persistante si la date est dépassée, simple si elle est à venir.</summary>
    private async Task<int> NotifyFiscalEventsAsync(DateOnly today, DateTime now, CancellationToken cancellationToken)
    {
        var pending = await _db.FiscalEvents
            .Where(e => e.Status != FiscalEventStatus.Done)
            .Select(e => new { e.Id, e.Title, e.DueDate, e.LeadDays, e.Status })
            .ToListAsync(cancellationToken);

        if (pending.Count == 0)
        {
            return 0;
        }

        // Only Upcoming events move to Overdue. Events already Overdue are left alone, and Done
        // events were excluded by the query.
        var lateIds = pending
            .Where(e => e.DueDate < today && e.Status == FiscalEventStatus.Upcoming)
            .Select(e => e.Id)
            .ToList();

        if (lateIds.Count > 0)
        {
            // This update runs against the database at once. It does not wait for the
            // SaveChangesAsync at the end of the sweep.
            await _db.FiscalEvents.Where(e => lateIds.Contains(e.Id))
                .ExecuteUpdateAsync(u => u.SetProperty(e => e.Status, FiscalEventStatus.Overdue), cancellationToken);
        }

        var due = pending.Where(e => ReminderRules.IsDue(e.DueDate, e.LeadDays, today)).ToList();
        if (due.Count == 0)
        {
            return 0;
        }

        var restricted = ReminderRules.ResolveRestrictedRoles(ReminderCategory.EcheanceAVenir);
        var created = 0;
        // Past-due events get persistent notifications and future ones get plain ones. Both use
        // the same title and date format.
        created += await EnsureDirectNotificationsAsync(
            due.Where(e => e.DueDate < today).Select(e => BuildFiscalEventTitle(e.Title, e.DueDate)).ToList(),
            ReminderCategory.EcheanceAVenir, now, isPersistent: true, restricted, cancellationToken);
        created += await EnsureDirectNotificationsAsync(
            due.Where(e => e.DueDate >= today).Select(e => BuildFiscalEventTitle(e.Title, e.DueDate)).ToList(),
            ReminderCategory.EcheanceAVenir, now, isPersistent: false, restricted, cancellationToken);
        return created;
    }

    /// <summary>Notifie, pour l'année courante, si la projection des recettes atteint le seuil IFU (régime déclaratif uniquement) ; une estimation indisponible est ignorée en silence.</summary>
    private async Task<int> NotifyIfuThresholdAsync(DateOnly today, DateTime now, CancellationToken cancellationToken)
    {
        // The year is part of the title. This gives at most one live IFU alert per year, and a new
        // one can appear in January.
        var title = $"Seuil IFU dépassé — {today.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        // This check runs before the estimate call, so the fiscal service is not queried once the
        // alert for the year is live.
        var alreadyNotified = await _db.Notifications.AsNoTracking()
            .AnyAsync(n => n.ReminderId == null && n.Status != NotificationStatus.Dismissed && n.Title == title, cancellationToken);
        if (alreadyNotified)
        {
            return 0;
        }

        var estimate = await _estimates.GetEstimateAsync(today.Year, cancellationToken);
        // Any failed, empty, non-IFU, projection-less or under-threshold estimate yields no alert
        // and no error.
        if (estimate.Status != FiscalOperationStatus.Success || estimate.Value is not { } dto ||
            dto.Regime != TaxRegime.Ifu || dto.HasProjection == false || dto.IsOverIfuThreshold == false)
        {
            return 0;
        }

        return await EnsureDirectNotificationsAsync(
            [title], ReminderCategory.EcheanceAVenir, now, isPersistent: true,
            restrictedToRoles: ((int)UserRole.Admin).ToString(System.Globalization.CultureInfo.InvariantCulture), cancellationToken);
    }

    /// <summary>Supprime définitivement les notifications Dismissed de plus de 90 jours — seul moment où l'on efface de la DB.</summary>
    private async Task PurgeDismissedAsync(DateTime now, CancellationToken cancellationToken)
    {
        // The age is measured from CreatedAtUtc, not from the dismissal. A notification created
        // 100 days ago and dismissed yesterday is removed in this sweep.
        var limit = now.AddDays(-DismissedRetentionDays);
        var purged = await _db.Notifications
            .Where(n => n.Status == NotificationStatus.Dismissed && n.CreatedAtUtc < limit)
            .ToListAsync(cancellationToken);

        if (purged.Count > 0)
        {
            // Removal is only staged here. The rows are deleted by the final save in SweepAsync.
            _db.Notifications.RemoveRange(purged);
            LogPurged(purged.Count);
        }
    }

    /// <summary>Crée une notification directe (ReminderId=null) par titre absent des non-rejetées (Unread/Read/Snoozed) — même idée d'idempotence que le flux rappel→notification mais par titre, puisque l'alerte directe n'a pas de parent métier Reminder.</summary>
    private async Task<int> EnsureDirectNotificationsAsync(
        List<string> titles,
        ReminderCategory category,
        DateTime now,
        bool isPersistent,
        string? restrictedToRoles,
        CancellationToken cancellationToken)
    {
        if (titles.Count == 0)
        {
            return 0;
        }

        // Direct alerts have no parent reminder, so their title is the idempotency key. Changing a
        // title format, a setting that appears in a title, or an item name produces a new alert
        // even while the old one is still live.
        var existing = await _db.Notifications
            .Where(n => n.ReminderId == null && n.Status != NotificationStatus.Dismissed && titles.Contains(n.Title))
            .Select(n => n.Title)
            .ToListAsync(cancellationToken);
        // The title check uses ordinal, case-sensitive matching.
        var known = existing.ToHashSet(StringComparer.Ordinal);

        var created = 0;
        foreach (var title in titles.Where(t => !known.Contains(t)))
        {
            _db.Notifications.Add(new Notification
            {
                ReminderId = null,
                Category = category,
                Title = title,
                Status = NotificationStatus.Unread,
                IsPersistent = isPersistent,
                RestrictedToRoles = restrictedToRoles,
                CreatedAtUtc = now,
            });
            created++;
        }

        return created;
    }

    /// <summary>Marque Dismissed toute notification vivante du rappel donné.</summary>
    private async Task DismissNotificationsOfAsync(int reminderId, CancellationToken cancellationToken)
    {
        var alive = await _db.Notifications
            .Where(n => n.ReminderId == reminderId && n.Status != NotificationStatus.Dismissed)
            .ToListAsync(cancellationToken);

        foreach (var notification in alive)
        {
            notification.Status = NotificationStatus.Dismissed;
            notification.SnoozedUntil = null;
        }
    }

    /// <summary>Lit une valeur entière strictement positive depuis Setting (Key=valeur string), avec repli.</summary>
    private async Task<int> ReadIntSettingAsync(string key, int fallback, CancellationToken cancellationToken)
    {
        var value = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);

        // Parsing uses the invariant culture, so the stored text does not depend on the machine's
        // locale.
        return int.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed > 0
            ? parsed
            : fallback;
    }

    /// <summary>
    /// The date is written as two-digit day and month followed by the year, in invariant culture.
    /// The resulting text is used as an idempotency key for fiscal alerts, so its format must stay
    /// stable.
    /// </summary>
    internal static string BuildFiscalEventTitle(string title, DateOnly dueDate)
    {
        return $"{title} — {dueDate.ToString(FiscalEventDateFormat, System.Globalization.CultureInfo.InvariantCulture)}";
    }

    [LoggerMessage(6211, LogLevel.Information, "Balayage des rappels : {Created} notification(s) créée(s)")]
    private partial void LogSweepCompleted(int created);

    [LoggerMessage(6212, LogLevel.Information, "Purge : {Count} notification(s) rejetée(s) de plus de 90 jours")]
    private partial void LogPurged(int count);
}
