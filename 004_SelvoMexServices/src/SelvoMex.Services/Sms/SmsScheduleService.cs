using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Sms;

/// <summary>
/// Files d'attente périodiques des SMS « pro-actifs » (rappels RDV). Les rappels sont mis en file
/// par <see cref="ISmsService.QueueAsync"/> avec l'acteur <see cref="SmsActionContext.System"/>.
/// </summary>
public sealed partial class SmsScheduleService
{
    /// <summary>Heure (locale clinique) d'envoi des rappels de rendez-vous. Format : <c>HH:mm</c>.</summary>
    public const string ReminderHourKey = "Sms.ApptReminderHour";
    public static readonly TimeOnly DefaultReminderHour = new(18, 0);

    /// <summary>Active la relance auto des impayés. Valeur : <c>"1"</c> (activé) ou autre (désactivé).</summary>
    public const string AutoDebtReminderKey = "Sms.AutoDebtReminder";

    private readonly SelvoMexDbContext _db;
    private readonly IClock _clock;
    private readonly ISmsService _sms;
    private readonly ILogger<SmsScheduleService> _logger;

    public SmsScheduleService(
        SelvoMexDbContext db,
        IClock clock,
        ISmsService sms,
        ILogger<SmsScheduleService> logger)
    {
        ArgumentNullException.ThrowIfNull(clock);
        _db = db;
        _clock = clock;
        _sms = sms;
        _logger = logger;
    }

    /// <summary>Heure d'envoi des rappels RDV configurée ; <see cref="DefaultReminderHour"/> (18h00)
    /// si absente ou invalide.</summary>
    public async Task<TimeOnly> GetReminderHourAsync(CancellationToken cancellationToken = default)
    {
        var raw = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == ReminderHourKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // A missing setting (null) or any text not matching the strict 24-hour "HH:mm" pattern,
        // such as "9:30" or "18h00", falls back to the default hour.
        return TimeOnly.TryParseExact(raw, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var t) ? t : DefaultReminderHour;
    }

    /// <summary>
    /// Met en file un rappel SMS J-1 pour chaque rendez-vous du lendemain ayant
    /// <c>ReminderOptIn</c> et un statut actif (planifié/confirmé). Un rendez-vous déjà
    /// associé à un SMS n'est pas re-planifié. Retourne le
    /// nombre de SMS effectivement mis en file à cet appel.
    /// </summary>
    public async Task<int> QueueAppointmentRemindersAsync(CancellationToken cancellationToken = default)
    {
        var today = DateOnly.FromDateTime(_clock.LocalNow);
        var tomorrow = today.AddDays(1);
        // Half-open window [tomorrow 00:00, day after 00:00) in the clinic's local time, so an
        // appointment at exactly midnight belongs to the later day and is never counted twice.
        var debut = tomorrow.ToDateTime(TimeOnly.MinValue);
        var fin = tomorrow.AddDays(1).ToDateTime(TimeOnly.MinValue);

        var candidates = await _db.Appointments.AsNoTracking()
            .Where(a =>
                a.ReminderOptIn &&
                a.StartAt >= debut && a.StartAt < fin &&
                (a.Status == AppointmentStatus.Scheduled || a.Status == AppointmentStatus.Confirmed))
            .Select(a => new { a.Id, a.PatientId })
            .ToListAsync(cancellationToken);
        // Returning early skips the SMS lookup and writes no summary log.
        if (candidates.Count == 0)
        {
            return 0;
        }

        var ids = candidates.ConvertAll(c => c.Id);
        // Only SMS rows tagged "Appointment" count, so another entity type sharing the same
        // numeric id does not block a reminder.
        var alreadyHandled = new HashSet<int>(await _db.SmsMessages.AsNoTracking()
            .Where(m =>
                m.LinkedEntityType == "Appointment" &&
                m.LinkedEntityId != null && ids.Contains(m.LinkedEntityId!.Value))
            .Select(m => m.LinkedEntityId!.Value)
            .ToListAsync(cancellationToken));

        var queued = 0;
        foreach (var c in candidates)
        {
            // Add returns false both for appointments that already have a linked SMS and for an id
            // already seen in this loop, so each appointment is queued at most once per call.
            if (!alreadyHandled.Add(c.Id))
            {
                continue;
            }
            var result = await _sms.QueueAppointmentReminderAsync(c.Id, c.PatientId, cancellationToken);
            if (result.Status == SmsOperationStatus.Success)
            {
                queued++;
            }
            else
            {
                LogSkipped(c.Id, result.ErrorCode ?? "?");
            }
        }

        // The candidate count includes appointments skipped as already handled, so Queued can be
        // lower without any failure.
        LogAppointmentRemindersQueued(queued, candidates.Count, tomorrow);
        return queued;
    }

    /// <summary>
    /// Vrai si la relance auto des impayés est activée (<c>Setting Sms.AutoDebtReminder = 1</c>),
    /// faux sinon — une valeur absente vaut désactivé.
    /// </summary>
    public async Task<bool> IsAutoDebtReminderEnabledAsync(CancellationToken cancellationToken = default)
    {
        var raw = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == AutoDebtReminderKey)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(cancellationToken);
        // Exact ordinal match, so "true", " 1" or a missing value all mean disabled.
        return string.Equals(raw, "1", StringComparison.Ordinal);
    }

    [LoggerMessage(Level = LogLevel.Information, EventId = 6330,
        Message = "Rappels RDV J-1 : {Queued} mis en file sur {Candidates} rendez-vous du {Date}")]
    private partial void LogAppointmentRemindersQueued(int queued, int candidates, DateOnly date);

    [LoggerMessage(Level = LogLevel.Information, EventId = 6331,
        Message = "Rappel du rendez-vous {AppointmentId} non mis en file : {ErrorCode}")]
    private partial void LogSkipped(int appointmentId, string errorCode);
}
