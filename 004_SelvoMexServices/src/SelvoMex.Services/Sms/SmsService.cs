/*
 * Queues outgoing SMS messages in the database, lists them as a journal with counts per status,
 * re-queues failed messages and manages templates; the sending itself happens elsewhere. The three
 * queueing paths (manual send, appointment reminder and debt reminder batch) all go through
 * PrepareAsync. It resolves the recipient, language and template, fills the placeholders, and
 * rejects a body whose resolved text exceeds the segment limit. Enqueue then adds the row to the
 * shared DbContext, and the caller saves before BroadcastAsync announces the status, so events
 * describe stored messages. User-initiated writes are gated by CanWrite, while appointment
 * reminders run under the system context.
 */
using System.Globalization;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;
using SelvoMex.Services.Payments;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Sms
{
    /// <summary>
    /// Orchestre la file des SMS (M13) : <see cref="QueueAsync"/> met un SMS en file avec le statut
    /// <see cref="SmsStatus.Queued"/>, l'émission se fait hors de ce service.
    /// </summary>
    /// <remarks>
    /// La limite de segments est vérifiée sur le CORPS résolu (<see cref="SmsRules"/>),
    /// afin qu'un contenu manuel ne contourne pas la règle.
    /// </remarks>
    public sealed partial class SmsService : ISmsService
    {
        /// <summary>
        /// Escape character passed to every ILike call and used by EscapeLike; both must use the
        /// same character, or escaped wildcards in a search would be read literally as backslashes.
        /// </summary>
        private const string LikeEscapeCharacter = "\\";

        /// <summary>Codes de modèles reconnus par l'infrastructure.</summary>
        public const string DebtReminderCode = "DEBT_REMINDER";
        /// <summary>
        /// Code looked up by QueueAppointmentReminderAsync; a template with this exact code must
        /// exist, or the reminder ends as NotFound.
        /// </summary>
        public const string AppointmentReminderCode = "APPT_REMINDER";
        public const string AppointmentConfirmCode = "APPT_CONFIRM";

        /// <summary>
        /// Codes de modèles livrés par le produit.
        /// </summary>
        private static readonly string[] SeededTemplateCodes =
        [
            "APPT_REMINDER", "DEBT_REMINDER", "APPT_CONFIRM"
        ];

        /// <summary>
        /// Value written to the audit log's Action column when RetryAsync re-queues a failed
        /// message.
        /// </summary>
        private const string RetryAction = "Retry";

        /// <summary>Type d'entite liee des rappels de rendez-vous.</summary>
        private const string AppointmentEntityType = "Appointment";

        /// <summary>
        /// Shared unit of work: Enqueue and the template and retry updates only stage changes here,
        /// and nothing is stored until a caller runs SaveChangesAsync.
        /// </summary>
        private readonly SelvoMexDbContext _db;
        private readonly IClock _clock;
        private readonly IEventBroadcaster _events;
        private readonly ISmsProviderResolver _providers;
        private readonly ILogger<SmsService> _logger;

        /// <summary>
        /// Only the clock is null-checked here; the other dependencies are stored as given.
        /// </summary>
        public SmsService(
            SelvoMexDbContext db,
            IClock clock,
            IEventBroadcaster events,
            ISmsProviderResolver providers,
            ILogger<SmsService> logger)
        {
            ArgumentNullException.ThrowIfNull(clock);
            _db = db;
            _clock = clock;
            _events = events;
            _providers = providers;
            _logger = logger;
        }

        /// <summary>
        /// Builds the journal in two queries: a grouped count per status over the date and search
        /// filters, then the filtered rows newest first. The optional status filter is applied
        /// between the two, so the counts stay the same when the user switches the status tab.
        /// </summary>
        public async Task<SmsJournalDto> GetJournalAsync(
            SmsJournalFilterDto filter,
            SmsActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(filter);
            ArgumentNullException.ThrowIfNull(context);

            IQueryable<SmsMessage> query = _db.SmsMessages.AsNoTracking();

            if (filter.FromDate is { } from)
            {
                // Inclusive lower bound at UTC midnight of FromDate.
                DateTime lowerBound = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
                query = query.Where(m => m.CreatedAtUtc >= lowerBound);
            }

            if (filter.ToDate is { } to)
            {
                // Exclusive upper bound at UTC midnight of the day after ToDate, so messages
                // created at any time on ToDate are kept; for example, a ToDate of day D keeps
                // rows created before midnight at the start of D+1.
                DateTime lowerBound = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
                query = query.Where(m => m.CreatedAtUtc < lowerBound);
            }

            // The search term matches either the raw phone number or the "LastName FirstName"
            // concatenation. Both sides of the name comparison go through Unaccent, so an
            // unaccented term also finds accented names. A search for "50%" is escaped to "%50\%%"
            // and matches a literal percent sign.
            if (!string.IsNullOrWhiteSpace(filter.Search))
            {
                // Recherche insensible aux accents (F13-03) : les noms ne sont pas stockes normalises.
                string pattern = "%" + EscapeLike(filter.Search.Trim()) + "%";
                query = query.Where(m =>
                    EF.Functions.ILike(m.PhoneNumber, pattern, LikeEscapeCharacter) ||
                    (m.Patient != null && EF.Functions.ILike(
                        SelvoMexDbFunctions.Unaccent(m.Patient.LastName + " " + m.Patient.FirstName),
                        SelvoMexDbFunctions.Unaccent(pattern), LikeEscapeCharacter)));
            }

            // Les compteurs portent sur la periode et la recherche, avant le filtre de statut.
            var counts = await query
                .GroupBy(m => m.Status)
                .Select(g => new { Status = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            // Returns 0 for a status that has no rows, because GroupBy produces no group for it.
            int CountOf(SmsStatus wanted) =>
                counts.FirstOrDefault(c => c.Status == wanted)?.Count ?? 0;

            // Applied after the counts were computed, so this narrows only the returned rows.
            if (filter.Status is { } status)
            {
                query = query.Where(m => m.Status == status);
            }

            // Projects to an anonymous type so that only the needed columns and joined names are
            // read; ThenByDescending on Id keeps the order stable when two messages share a
            // creation timestamp.
            var messages = await query
                .OrderByDescending(m => m.CreatedAtUtc)
                .ThenByDescending(m => m.Id)
                .Select(m => new
                {
                    m.Id,
                    m.PatientId,
                    PatientLastName = m.Patient != null ? m.Patient.LastName : null,
                    PatientFirstName = m.Patient != null ? m.Patient.FirstName : null,
                    m.PhoneNumber,
                    TemplateCode = m.SmsTemplate != null ? m.SmsTemplate.Code : null,
                    TemplateName = m.SmsTemplate != null ? m.SmsTemplate.Name : null,
                    m.Body,
                    m.Status,
                    m.FailureReason,
                    m.RetryCount,
                    m.CreatedAtUtc,
                    m.SentAtUtc,
                    m.LinkedEntityType,
                    m.LinkedEntityId
                })
                .ToListAsync(cancellationToken);

            // The segment count is computed in memory from the stored body, because SmsRules
            // cannot run inside the SQL query.
            var items = messages.Select(l => new SmsMessageRowDto(
                l.Id,
                l.PatientId,
                l.PatientLastName is null ? null : l.PatientLastName + " " + l.PatientFirstName,
                l.PhoneNumber,
                l.TemplateCode,
                l.TemplateName,
                l.Body,
                l.Status,
                l.FailureReason,
                l.RetryCount,
                SmsRules.CountSegments(l.Body),
                l.CreatedAtUtc,
                l.SentAtUtc,
                l.LinkedEntityType,
                l.LinkedEntityId)).ToList();

            // The counts follow the order Queued, Sent, Failed, Cancelled; provider availability
            // is read from the resolver at the time of the call.
            return new SmsJournalDto(
                items,
                CountOf(SmsStatus.Queued),
                CountOf(SmsStatus.Sent),
                CountOf(SmsStatus.Failed),
                CountOf(SmsStatus.Cancelled),
                _providers.IsAvailable);
        }

        /// <summary>
        /// A manual send: checks the caller, prepares and validates the message, stages it, saves
        /// it, then broadcasts and logs it. Any refusal from PrepareAsync is passed on unchanged
        /// with its error code.
        /// </summary>
        public async Task<SmsOperationResult<SmsMessageRowDto>> QueueAsync(
            QueueSmsRequest request,
            SmsActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(context);

            // Checked before any database read, so a refused caller causes no queries.
            if (!CanWrite(context))
            {
                return Failed(SmsOperationStatus.Forbidden);
            }

            PreparedSms prepared = await PrepareAsync(
                request.PatientId, request.PhoneNumber, request.TemplateCode, request.Body,
                request.Language, linkedEntityType: null, linkedEntityId: null, cancellationToken);

            if (prepared.Status != SmsOperationStatus.Success)
            {
                return new SmsOperationResult<SmsMessageRowDto>(
                    prepared.Status, Value: null, prepared.ErrorCode, prepared.ErrorArgument);
            }

            // Enqueue only stages the row; the save below persists it before the event and log
            // refer to message.Id.
            SmsMessage message = Enqueue(prepared, context);
            await _db.SaveChangesAsync(cancellationToken);
            await BroadcastAsync(message, cancellationToken);

            LogQueued(message.Id, message.Status, context.UserId);

            return new SmsOperationResult<SmsMessageRowDto>(
                SmsOperationStatus.Success,
                ToRow(message, prepared.PatientName, prepared.TemplateCode, prepared.TemplateName));
        }

        /// <summary>
        /// Queues a reminder for an appointment without a user check, under
        /// SmsActionContext.System. Phone, language and body come from the patient and the reminder
        /// template, and linking the appointment makes PrepareAsync fill Date and Time from the
        /// appointment's start instead of the current time.
        /// </summary>
        public async Task<SmsOperationResult<SmsMessageRowDto>> QueueAppointmentReminderAsync(
            int appointmentId,
            int patientId,
            CancellationToken cancellationToken = default)
        {
            PreparedSms prepared = await PrepareAsync(
                patientId, phoneNumber: null, AppointmentReminderCode, body: null, language: null,
                AppointmentEntityType, appointmentId, cancellationToken);
            if (prepared.Status != SmsOperationStatus.Success)
            {
                return new SmsOperationResult<SmsMessageRowDto>(
                    prepared.Status, Value: null, prepared.ErrorCode, prepared.ErrorArgument);
            }

            SmsMessage message = Enqueue(prepared, SmsActionContext.System);
            await _db.SaveChangesAsync(cancellationToken);
            await BroadcastAsync(message, cancellationToken);
            return new SmsOperationResult<SmsMessageRowDto>(
                SmsOperationStatus.Success,
                ToRow(message, prepared.PatientName, prepared.TemplateCode, prepared.TemplateName));
        }

        /// <summary>
        /// Queues one debt reminder per distinct patient and returns one result per patient.
        /// Refusals are added to the list during the loop, and successes are added after the single
        /// save, so failures come first rather than in the input order. A refused caller gets a
        /// single Forbidden result, whatever the number of ids.
        /// </summary>
        public async Task<IReadOnlyList<SmsOperationResult<SmsMessageRowDto>>> QueueDebtRemindersAsync(
            IReadOnlyList<int> patientIds,
            SmsActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(patientIds);
            ArgumentNullException.ThrowIfNull(context);

            if (!CanWrite(context))
            {
                return [Failed(SmsOperationStatus.Forbidden)];
            }

            var resultats = new List<SmsOperationResult<SmsMessageRowDto>>(patientIds.Count);
            var misEnFile = new List<(SmsMessage Message, PreparedSms Prepared)>();

            // Distinct keeps a patient who appears twice from receiving two reminders; for
            // example, ids [4, 4, 7] give at most two messages.
            foreach (int patientId in patientIds.Distinct())
            {
                // Each reminder links to "Receivable" with the patient id as the linked entity,
                // and its Balance placeholder is filled from that patient's outstanding amount.
                PreparedSms prepared = await PrepareAsync(
                    patientId, phoneNumber: null, templateCode: DebtReminderCode, body: null,
                    language: null, linkedEntityType: "Receivable", linkedEntityId: patientId,
                    cancellationToken);

                if (prepared.Status != SmsOperationStatus.Success)
                {
                    resultats.Add(new SmsOperationResult<SmsMessageRowDto>(
                        prepared.Status, Value: null, prepared.ErrorCode, prepared.ErrorArgument));
                    continue;
                }

                misEnFile.Add((Enqueue(prepared, context), prepared));
            }

            // When every patient is refused, nothing is saved, broadcast or logged.
            if (misEnFile.Count > 0)
            {
                // Un seul SaveChanges pour tout le lot : N debiteurs produisent N SMS.
                await _db.SaveChangesAsync(cancellationToken);

                foreach ((SmsMessage message, PreparedSms prepared) in misEnFile)
                {
                    await BroadcastAsync(message, cancellationToken);
                    resultats.Add(new SmsOperationResult<SmsMessageRowDto>(
                        SmsOperationStatus.Success,
                        ToRow(message, prepared.PatientName, prepared.TemplateCode, prepared.TemplateName)));
                }

                // The log reports staged messages against the raw requested count, which includes
                // any duplicate ids.
                LogDebtRemindersQueued(misEnFile.Count, patientIds.Count, context.UserId);
            }

            return resultats;
        }

        /// <summary>
        /// Turns a Failed message back into Queued so it can be sent again. The patient and
        /// template are loaded with the message to build the returned row, and an audit entry is
        /// written in the same save as the status change.
        /// </summary>
        public async Task<SmsOperationResult<SmsMessageRowDto>> RetryAsync(
            int messageId,
            SmsActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(context);

            if (!CanWrite(context))
            {
                return Failed(SmsOperationStatus.Forbidden);
            }

            SmsMessage? message = await _db.SmsMessages
                .Include(m => m.Patient)
                .Include(m => m.SmsTemplate)
                .FirstOrDefaultAsync(m => m.Id == messageId, cancellationToken);

            if (message is null)
            {
                return Failed(SmsOperationStatus.NotFound);
            }

            // Only Failed messages can be retried; Queued, Sent and Cancelled ones give Conflict.
            if (message.Status != SmsStatus.Failed)
            {
                return Failed(SmsOperationStatus.Conflict);
            }

            // One timestamp is shared by the message update and the audit entry so the two line
            // up.
            DateTime changeAt = _clock.UtcNow;
            message.Status = SmsStatus.Queued;
            // Resetting the retry counter and the failure reason makes the message look freshly
            // queued to whatever processes the queue.
            message.RetryCount = 0;
            message.FailureReason = null;
            message.UpdatedAtUtc = changeAt;
            message.UpdatedByUserId = context.AuditUserId;

            // Trace d'audit de la remise en file manuelle.
            _db.AuditLogs.Add(new AuditLog
            {
                EntityType = nameof(SmsMessage),
                EntityId = messageId.ToString(CultureInfo.InvariantCulture),
                Action = RetryAction,
                UserId = context.UserId,
                WorkstationId = context.WorkstationId.ToString(),
                OccurredAtUtc = changeAt
            });

            // Message and audit entry are persisted by one SaveChangesAsync call, so either both
            // are stored or neither is.
            await _db.SaveChangesAsync(cancellationToken);
            await BroadcastAsync(message, cancellationToken);

            LogRetried(messageId, context.UserId);

            return new SmsOperationResult<SmsMessageRowDto>(
                SmsOperationStatus.Success,
                ToRow(message,
                    message.Patient is { } p ? $"{p.LastName} {p.FirstName}" : null,
                    message.SmsTemplate?.Code,
                    message.SmsTemplate?.Name));
        }

        /// <summary>
        /// Lists all templates by code, including inactive ones, with each language body's segment
        /// count.
        /// </summary>
        public async Task<IReadOnlyList<SmsTemplateDto>> GetTemplatesAsync(
            SmsActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(context);

            var templates = await _db.SmsTemplates
                .AsNoTracking()
                .OrderBy(t => t.Code)
                .ToListAsync(cancellationToken);

            // Les compteurs de segments sont indicatifs : ils sont calcules sur des valeurs
            // d'exemple, la resolution reelle a lieu a chaque envoi.
            Dictionary<string, string> exemple = SampleValues();

            // IsSeeded uses an ordinal match against the shipped codes, so only an exact,
            // case-sensitive code counts as seeded.
            var items = templates.Select(t => new SmsTemplateDto(
                t.Id,
                t.Code,
                t.Name,
                t.BodyFr,
                t.BodyAr,
                t.IsActive,
                IsSeeded: SeededTemplateCodes.Contains(t.Code, StringComparer.Ordinal),
                SegmentCountFr: SmsRules.CountSegments(SmsRules.Resolve(t.BodyFr, exemple)),
                SegmentCountAr: SmsRules.CountSegments(SmsRules.Resolve(t.BodyAr, exemple)))).ToList();

            return items;
        }

        /// <summary>
        /// Creates a template when request.Id is null and updates one otherwise. Both bodies and
        /// the name are required after trimming, and both bodies may use only known placeholders.
        /// </summary>
        public async Task<SmsOperationResult<SmsTemplateDto>> SaveTemplateAsync(
            SaveSmsTemplateRequest request,
            SmsActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(context);

            if (!CanWrite(context))
            {
                return new SmsOperationResult<SmsTemplateDto>(SmsOperationStatus.Forbidden);
            }

            string bodyFr = request.BodyFr?.Trim() ?? string.Empty;
            string bodyAr = request.BodyAr?.Trim() ?? string.Empty;
            string name = request.Name?.Trim() ?? string.Empty;

            // A body or name made only of spaces trims to empty and is refused with ERR-M13-05.
            if (string.IsNullOrEmpty(bodyFr) || string.IsNullOrEmpty(bodyAr) || string.IsNullOrEmpty(name))
            {
                return new SmsOperationResult<SmsTemplateDto>(SmsOperationStatus.Invalid, ErrorCode: "ERR-M13-05");
            }

            // The French unknowns come before the Arabic ones, so the error argument names the
            // first unknown placeholder of the French body, or of the Arabic body when the French
            // one has none.
            List<string> inconnues = SmsRules.FindUnknownVariables(bodyFr)
                .Concat(SmsRules.FindUnknownVariables(bodyAr)).ToList();
            if (inconnues.Count > 0)
            {
                return new SmsOperationResult<SmsTemplateDto>(
                    SmsOperationStatus.Invalid, ErrorCode: "ERR-M13-04", ErrorArgument: inconnues[0]);
            }

            DateTime now = _clock.UtcNow;
            SmsTemplate template;

            // The existing row is loaded with tracking so the property changes below are saved by
            // SaveChangesAsync.
            if (request.Id is { } id)
            {
                SmsTemplate? existing = await _db.SmsTemplates.FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
                if (existing is null)
                {
                    return new SmsOperationResult<SmsTemplateDto>(SmsOperationStatus.NotFound);
                }

                // Le code d'un modele existant n'est jamais modifie.
                existing.Name = name;
                existing.BodyFr = bodyFr;
                existing.BodyAr = bodyAr;
                existing.IsActive = request.IsActive;
                existing.UpdatedAtUtc = now;
                existing.UpdatedByUserId = context.AuditUserId;
                template = existing;
            }
            else
            {
                // New codes are trimmed and upper-cased before the duplicate check; for example, "
                // appt_x " becomes "APPT_X" and conflicts with an existing "APPT_X".
                string code = request.Code?.Trim().ToUpperInvariant() ?? string.Empty;
                if (string.IsNullOrEmpty(code))
                {
                    return new SmsOperationResult<SmsTemplateDto>(SmsOperationStatus.Invalid, ErrorCode: "ERR-M13-05");
                }

                if (await _db.SmsTemplates.AnyAsync(t => t.Code == code, cancellationToken))
                {
                    return new SmsOperationResult<SmsTemplateDto>(SmsOperationStatus.Conflict);
                }

                template = new SmsTemplate
                {
                    Code = code,
                    Name = name,
                    BodyFr = bodyFr,
                    BodyAr = bodyAr,
                    IsActive = request.IsActive,
                    CreatedAtUtc = now,
                    CreatedByUserId = context.AuditUserId
                };
                _db.SmsTemplates.Add(template);
            }

            // For a new template, the Id passed to the log and returned below is read after this
            // save.
            await _db.SaveChangesAsync(cancellationToken);
            LogTemplateSaved(template.Id, template.Code, context.UserId);

            // The returned segment counts use the same sample values as GetTemplatesAsync, so both
            // screens show the same figures.
            Dictionary<string, string> exemple = SampleValues();
            return new SmsOperationResult<SmsTemplateDto>(
                SmsOperationStatus.Success,
                new SmsTemplateDto(
                    template.Id,
                    template.Code,
                    template.Name,
                    template.BodyFr,
                    template.BodyAr,
                    template.IsActive,
                    IsSeeded: SeededTemplateCodes.Contains(template.Code, StringComparer.Ordinal),
                    SegmentCountFr: SmsRules.CountSegments(SmsRules.Resolve(template.BodyFr, exemple)),
                    SegmentCountAr: SmsRules.CountSegments(SmsRules.Resolve(template.BodyAr, exemple))));
        }

        /// <summary>
        /// The context is only null-checked; the provider probe runs for any caller.
        /// </summary>
        public async Task<SmsProviderStatusDto> GetProviderStatusAsync(
            SmsActionContext context,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(context);
            return await _providers.ProbeAsync(cancellationToken);
        }

        /// <summary>
        /// Valide l'envoi et prépare le SMS à enfiler : destinataire, langue, modèle et limite
        /// de segments vérifiée sur le corps résolu (<see cref="SmsRules.Resolve"/>).
        /// </summary>
        private async Task<PreparedSms> PrepareAsync(
            int? patientId,
            string? phoneNumber,
            string? templateCode,
            string? body,
            Language? language,
            string? linkedEntityType,
            int? linkedEntityId,
            CancellationToken cancellationToken)
        {
            // Defaults used when no patient is given: no name, a zero balance and the phone
            // exactly as passed.
            string? patientName = null;
            long balance = 0L;
            string? phone = phoneNumber;

            // For a known patient, an explicit phone wins over the stored one, and an explicit
            // language wins over the patient's SMS language. An unknown patient id gives NotFound,
            // and a patient with no usable phone gives ERR-M13-02.
            if (patientId is { } id)
            {
                var patient = await _db.Patients.AsNoTracking()
                    .Where(p => p.Id == id)
                    .Select(p => new
                    {
                        p.LastName,
                        p.FirstName,
                        p.Phone,
                        p.SmsLanguage,
                        Outstanding = p.Receivable != null ? p.Receivable.OutstandingBalance : 0m
                    })
                    .FirstOrDefaultAsync(cancellationToken);

                if (patient is null)
                {
                    return new PreparedSms(SmsOperationStatus.NotFound);
                }

                patientName = patient.LastName + " " + patient.FirstName;
                // Converts the decimal outstanding amount to the long value that FormatBalance
                // expects.
                balance = ReceivableLedger.ToCts(patient.Outstanding);
                phone = string.IsNullOrWhiteSpace(phone) ? patient.Phone : phone;
                language ??= patient.SmsLanguage;

                if (string.IsNullOrWhiteSpace(phone))
                {
                    return new PreparedSms(SmsOperationStatus.Invalid, ErrorCode: "ERR-M13-02");
                }
            }

            // A phone that NormalizePhone cannot accept gives ERR-M13-01.
            string? normalizedPhone = SmsRules.NormalizePhone(phone);
            if (normalizedPhone is null)
            {
                return new PreparedSms(SmsOperationStatus.Invalid, ErrorCode: "ERR-M13-01");
            }

            // The language falls back in order: request, then patient, then the configured
            // default.
            Language actualLanguage = language ?? await ResolveDefaultLanguageAsync(cancellationToken);

            int? templateId = null;
            string? templateName = null;
            string? template = body?.Trim();

            // When a template code is given, the template body in the resolved language replaces
            // any body passed in. An unknown code gives NotFound rather than falling back to the
            // supplied body.
            if (!string.IsNullOrWhiteSpace(templateCode))
            {
                var model = await _db.SmsTemplates.AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Code == templateCode, cancellationToken);

                if (model is null)
                {
                    return new PreparedSms(SmsOperationStatus.NotFound);
                }

                templateId = model.Id;
                templateName = model.Name;
                template = actualLanguage == Language.Ar ? model.BodyAr : model.BodyFr;
            }

            if (string.IsNullOrEmpty(template))
            {
                // Ni modèle, ni corps : rien à envoyer.
                return new PreparedSms(SmsOperationStatus.Invalid, ErrorCode: "ERR-M13-05");
            }

            (string ClinicName, string ClinicPhone) clinique = await ResolveClinicIdentityAsync(actualLanguage, cancellationToken);

            // Un rappel de rendez-vous donne la date et l'heure du rendez-vous ; les autres SMS, celles du jour.
            DateTime now = linkedEntityType == AppointmentEntityType && linkedEntityId is { } appointmentId
                ? await _db.Appointments.Where(a => a.Id == appointmentId).Select(a => a.StartAt).FirstAsync(cancellationToken)
                : _clock.LocalNow;
            // Placeholder values for the real send: Date and Time come from the moment chosen
            // above, and Balance and ClinicName depend on the resolved language.
            var exemple = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["PatientName"] = patientName!,
                ["Date"] = SmsRules.FormatDate(DateOnly.FromDateTime(now)),
                ["Time"] = SmsRules.FormatTime(TimeOnly.FromDateTime(now)),
                ["Balance"] = SmsRules.FormatBalance(balance, actualLanguage),
                ["ClinicName"] = clinique.ClinicName,
                ["ClinicPhone"] = clinique.ClinicPhone
            };

            // La longueur est calculée sur le CORPS RÉSOLU (SmsRules, F13-02 même à partir d'un modèle).
            string resolved = SmsRules.Resolve(template, exemple);
            // The limit is checked on the resolved text, because placeholders such as a long
            // patient name or clinic name can push a short template over the limit.
            if (SmsRules.ExceedsSegmentLimit(resolved))
            {
                return new PreparedSms(SmsOperationStatus.Invalid, ErrorCode: "ERR-M13-03");
            }

            // The stored Body is the resolved text, not the template, so later template edits do
            // not change messages already queued.
            return new PreparedSms(
                SmsOperationStatus.Success,
                PatientId: patientId,
                PatientName: patientName,
                Phone: normalizedPhone,
                TemplateId: templateId,
                TemplateCode: templateCode,
                TemplateName: templateName,
                Body: resolved,
                LinkedEntityType: linkedEntityType,
                LinkedEntityId: linkedEntityId);
        }

        /// <summary>
        /// Stages a Queued message in the DbContext and returns the tracked instance; the caller
        /// must save it, and the tracked instance receives its stored Id when that happens.
        /// </summary>
        private SmsMessage Enqueue(PreparedSms prepared, SmsActionContext context)
        {
            var message = new SmsMessage
            {
                PatientId = prepared.PatientId,
                PhoneNumber = prepared.Phone,
                Body = prepared.Body,
                SmsTemplateId = prepared.TemplateId,
                Status = SmsStatus.Queued,
                LinkedEntityType = prepared.LinkedEntityType,
                LinkedEntityId = prepared.LinkedEntityId,
                CreatedAtUtc = _clock.UtcNow,
                CreatedByUserId = context.AuditUserId
            };
            _db.SmsMessages.Add(message);
            return message;
        }

        /// <summary>
        /// Each call builds a new event with a fresh Guid and the current UTC time, carrying the
        /// message's current status and failure reason; call it only after the save.
        /// </summary>
        private Task BroadcastAsync(SmsMessage message, CancellationToken cancellationToken) =>
            _events.BroadcastAsync(new SmsStatusChanged(
                Guid.NewGuid(), _clock.UtcNow, Guid.Empty, message.Id, message.PatientId,
                message.Status, message.FailureReason), cancellationToken);

        /// <summary>
        /// Builds the row from a tracked message; the patient and template details are passed
        /// separately because the message's navigations may not be loaded.
        /// </summary>
        private static SmsMessageRowDto ToRow(
            SmsMessage message, string? patientName, string? templateCode, string? templateName) =>
            new(
                message.Id,
                message.PatientId,
                patientName,
                message.PhoneNumber,
                templateCode,
                templateName,
                message.Body,
                message.Status,
                message.FailureReason,
                message.RetryCount,
                SmsRules.CountSegments(message.Body),
                message.CreatedAtUtc,
                message.SentAtUtc,
                message.LinkedEntityType,
                message.LinkedEntityId);

        /// <summary>
        /// Reads the "Sms.DefaultLanguage" setting as an invariant integer. A missing value, text
        /// such as "abc", or a number that is not a defined Language member all fall back to
        /// French.
        /// </summary>
        private async Task<Language> ResolveDefaultLanguageAsync(CancellationToken cancellationToken)
        {
            string? configured = await _db.Settings.AsNoTracking()
                .Where(s => s.Key == "Sms.DefaultLanguage")
                .Select(s => s.Value)
                .FirstOrDefaultAsync(cancellationToken);

            return int.TryParse(configured, CultureInfo.InvariantCulture, out int value)
                   && Enum.IsDefined(typeof(Language), value)
                ? (Language)value
                : Language.Fr;
        }

        /// <summary>
        /// Reads the clinic name in the recipient's language and the clinic phone in one query. A
        /// missing setting becomes an empty string, so the placeholder resolves to nothing instead
        /// of failing.
        /// </summary>
        private async Task<(string ClinicName, string ClinicPhone)> ResolveClinicIdentityAsync(
            Language language, CancellationToken cancellationToken)
        {
            // Le nom du cabinet existe dans les deux langues : le SMS emploie celle du destinataire.
            string cleNom = language == Language.Ar ? "Cabinet.NameAr" : "Cabinet.NameFr";

            Dictionary<string, string?> valeurs = await _db.Settings.AsNoTracking()
                .Where(s => s.Key == cleNom || s.Key == "Cabinet.Phone")
                .ToDictionaryAsync(s => s.Key, s => (string?)s.Value, StringComparer.Ordinal, cancellationToken);

            valeurs.TryGetValue(cleNom, out string? nom);
            valeurs.TryGetValue("Cabinet.Phone", out string? telephone);

            return (nom ?? string.Empty, telephone ?? string.Empty);
        }

        /// <summary>
        /// Returns a new dictionary on each call with fixed example values, used only for the
        /// indicative segment counts of templates and never for real sends.
        /// </summary>
        private static Dictionary<string, string> SampleValues() => new(StringComparer.Ordinal)
        {
            ["PatientName"] = "MARTIN Julien Paul",
            ["Date"] = "20/08/2026",
            ["Time"] = "09:30",
            ["Balance"] = "125 000,00 DA",
            ["ClinicName"] = "Cabinet Exemple Centre",
            ["ClinicPhone"] = "0500 00 00 00"
        };

        /// <summary>
        /// Les droits d'ecriture M13 du role sont ceux de la matrice des permissions, verifies par le filtre de
        /// l'endpoint (M13/Edit) : le service n'y ajoute pas de restriction par role.
        /// </summary>
        private static bool CanWrite(SmsActionContext context) => context.IsSystem || context.UserId > 0;

        /// <summary>
        /// A refusal that carries no value and no error code.
        /// </summary>
        private static SmsOperationResult<SmsMessageRowDto> Failed(SmsOperationStatus status) =>
            new(status);

        /// <summary>
        /// Echappe les jokers LIKE du terme saisi. Sans cela, les caracteres `%` et
        /// `_` saisis par l'utilisateur seraient interpretes comme des jokers.
        /// </summary>
        private static string EscapeLike(string value) =>
            value
                .Replace(LikeEscapeCharacter, LikeEscapeCharacter + LikeEscapeCharacter, StringComparison.Ordinal)
                .Replace("%", LikeEscapeCharacter + "%", StringComparison.Ordinal)
                .Replace("_", LikeEscapeCharacter + "_", StringComparison.Ordinal);

        /// <summary>
        /// The LoggerMessage attribute makes the logging source generator produce these partial
        /// method bodies; the event ids 6300 to 6303 identify each log entry.
        /// </summary>
        [LoggerMessage(EventId = 6300, Level = LogLevel.Information,
            Message = "SMS {MessageId} mis en file (statut {Status}) par l'utilisateur {UserId}")]
        private partial void LogQueued(int messageId, SmsStatus status, int userId);

        [LoggerMessage(EventId = 6301, Level = LogLevel.Information,
            Message = "Relance de creance : {Queued} SMS mis en file sur {Requested} debiteurs, utilisateur {UserId}")]
        private partial void LogDebtRemindersQueued(int queued, int requested, int userId);

        [LoggerMessage(EventId = 6302, Level = LogLevel.Information,
            Message = "SMS {MessageId} relance manuellement par l'utilisateur {UserId}")]
        private partial void LogRetried(int messageId, int userId);

        [LoggerMessage(EventId = 6303, Level = LogLevel.Information,
            Message = "Modele SMS {TemplateId} ({Code}) enregistre par l'utilisateur {UserId}")]
        private partial void LogTemplateSaved(int templateId, string code, int userId);

        /// <summary>Résultat de <see cref="PrepareAsync"/> : un SMS prêt à être enfilé, ou un refus.</summary>
        private sealed record PreparedSms(
            SmsOperationStatus Status,
            string? ErrorCode = null,
            string? ErrorArgument = null,
            int? PatientId = null,
            string? PatientName = null,
            string? Phone = null,
            int? TemplateId = null,
            string? TemplateCode = null,
            string? TemplateName = null,
            string? Body = null,
            string? LinkedEntityType = null,
            int? LinkedEntityId = null);
    }
}
