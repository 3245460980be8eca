/*
 * Seeds the demo clinical data set: patients with their medical histories, consultations and
 * performed acts, then tooth records, treatment plans, appointments and today's waiting queue.
 * SeedDemoPatientsAsync must run first, because it fills _demoGraph and every other seeder here
 * returns early while that field is null or while its own table already has rows. Rows in the
 * static demo arrays refer to one another by position, for example a consultation row naming a
 * patient index. New entities are only added to the context here, and later steps find earlier
 * ones through the context's Local views.
 */
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Data.Seeding;

public sealed partial class DbSeeder
{
    private static string NormalizeSubstance(string value)
    {
        // Substance keys are case-insensitive and accent-blind.
        var nfd = value.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        // The string is lowercased first and then split into FormD, so an accented letter becomes
        // a base letter followed by a separate combining mark.
        var sb = new System.Text.StringBuilder(nfd.Length);
        foreach (var ch in nfd)
        {
            // Only combining marks are dropped, so "Pénicilline" yields "penicilline" while
            // letters, digits and spaces pass through unchanged.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }
        // Recomposing to FormC joins any remaining base-plus-mark pairs, so the result is the same
        // no matter how the input was composed.
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    /// <summary>
    /// Seeds the demo patients and their clinical branches (medical
    /// histories, consultations, performed acts). No-op once any patient
    /// exists. Fills <see cref="_demoGraph"/> for the plan / tooth /
    /// appointment / queue sub-seeders.
    /// </summary>
    private async Task SeedDemoPatientsAsync(CancellationToken cancellationToken)
    {
        // ---- Patients ----------------------------------------------
        var anyPatient = await _db.Patients.IgnoreQueryFilters().AnyAsync(cancellationToken);
        // The query ignores global query filters, so even rows those filters would hide count as
        // existing patients and stop a second run.
        if (anyPatient)
        {
            LogDemoPatientsSkipped();
            return;
        }

        // The database is queried first and the Local view is the fallback, so a practitioner
        // added earlier in the same unsaved run is still found; the lowest Id wins.
        var anyPractitioner = await _db.Practitioners.OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken)
                              ?? _db.Practitioners.Local.OrderBy(p => p.Id).FirstOrDefault();
        var sequence = _db.Sequences.Local.FirstOrDefault(s => s.Code == PatientSequenceCode && s.Year == 0)
                       ?? await _db.Sequences.FirstOrDefaultAsync(s => s.Code == PatientSequenceCode && s.Year == 0, cancellationToken);
        // Without a practitioner or a patient sequence with Year 0, nothing is seeded and
        // _demoGraph stays null, which makes every later demo seeder skip too.
        if (anyPractitioner is null || sequence is null) return;

        // LoadAsync brings all stored rows into Local, so the dictionaries below see saved rows
        // and rows added earlier in this run. ToDictionary throws if two rows share an Id or an
        // act code.
        await _db.Wilayas.LoadAsync(cancellationToken);
        await _db.DentalActs.LoadAsync(cancellationToken);
        var wilayaById = _db.Wilayas.Local.ToDictionary(w => w.Id);
        // Act codes are matched ordinally, so demo rows must use the exact case of the catalog
        // codes.
        var actByCode = _db.DentalActs.Local.ToDictionary(a => a.Code, StringComparer.Ordinal);

        var now = _clock.UtcNow;
        var today = _clock.Today;

        var patients = new List<Patient>(DemoPatientRows.Length);
        foreach (var row in DemoPatientRows)
        {
            // The barcode uses the current counter before it is incremented. With NextNumber 5,
            // the patient gets number 5 in BarcodeNumberFormat and the tracked sequence moves to
            // 6, so the counter is stored together with the patients.
            var barcode = $"{BarcodePrefix}{sequence.NextNumber.ToString(BarcodeNumberFormat, System.Globalization.CultureInfo.InvariantCulture)}";
            sequence.NextNumber++;

            // The birth year is today's year minus AgeYears on a fixed month and day. With
            // AgeYears 40 the patient is 40 once that date has passed this year and 39 before it.
            // An unknown wilaya id leaves Wilaya null and does not throw.
            var patient = new Patient
            {
                LastName = row.LastName,
                FirstName = row.FirstName,
                Gender = row.Gender,
                BirthDate = new DateOnly(today.Year - row.AgeYears, row.BirthMonth, row.BirthDay),
                Phone = row.Phone,
                // GetValueOrDefault maps the wilaya id to the seeded row by primary key.
                Wilaya = wilayaById.GetValueOrDefault(row.WilayaId),
                Practitioner = anyPractitioner,
                BloodType = row.BloodType,
                Notes = row.Notes,
                Barcode = barcode,
                CreatedAtUtc = now,
            };
            _db.Patients.Add(patient);
            patients.Add(patient);
        }

        // History rows are attached through the patient's collection, not added to a DbSet. They
        // are saved as part of the patient graph.
        foreach (var (patientIndex, type, label, isCritical, notes) in DemoMedicalHistoryRows)
        {
            patients[patientIndex].MedicalHistories.Add(new MedicalHistory
            {
                Type = type,
                Label = label,
                IsCritical = isCritical,
                Notes = notes,
                CreatedAtUtc = now,
            });
        }

        // This list keeps the order of DemoConsultationRows, so performed act rows and tooth
        // record rows can name a consultation by its position.
        var consultationByIndex = new List<Consultation>(DemoConsultationRows.Length);
        foreach (var (patientIndex, daysAgo, reason, causalTooth, observation) in DemoConsultationRows)
        {
            // Date counts calendar days back from today, not working days.
            var consultation = new Consultation
            {
                Practitioner = anyPractitioner,
                Date = today.AddDays(-daysAgo),
                Reason = reason,
                CausalToothNumber = causalTooth,
                Observation = observation,
                CreatedAtUtc = now,
            };
            patients[patientIndex].Consultations.Add(consultation);
            consultationByIndex.Add(consultation);
        }

        // Keyed by row index in DemoPerformedActRows. A row whose act code is missing from the
        // catalog is skipped, which leaves a gap; that is why a dictionary is used instead of a
        // list. Plan items look up their performed act by this same index.
        var performedActByIndex = new Dictionary<int, PerformedAct>(DemoPerformedActRows.Length);
        for (var i = 0; i < DemoPerformedActRows.Length; i++)
        {
            var (consultationIndex, actCode, toothNumber, fee, discount) = DemoPerformedActRows[i];
            if (actByCode.TryGetValue(actCode, out var act))
            {
                var performedAct = new PerformedAct
                {
                    DentalAct = act,
                    ToothNumber = toothNumber,
                    Fee = fee,
                    DiscountAmount = discount,
                    CreatedAtUtc = now,
                };
                consultationByIndex[consultationIndex].PerformedActs.Add(performedAct);
                performedActByIndex.Add(i, performedAct);
            }
        }

        // The graph hands the created patients, consultations, performed acts and the act catalog
        // to the plan, tooth, appointment and queue seeders.
        _demoGraph = new DemoClinicalGraph(patients, consultationByIndex, performedActByIndex, actByCode);
        LogDemoPatientsSeeded(patients.Count, consultationByIndex.Count, performedActByIndex.Count);
    }

    /// <summary>
    /// Seeds the demo tooth records: consultation-bound rows reuse their
    /// consultation, standalone rows get a self-contained dated consultation
    /// anchored to a working day.
    /// </summary>
    private async Task SeedDemoToothRecordsAsync(CancellationToken cancellationToken)
    {
        // This also skips when any tooth record exists, so a rerun adds no duplicates.
        if (_demoGraph is null || await _db.ToothRecords.AnyAsync(cancellationToken)) return;

        var now = _clock.UtcNow;
        var today = _clock.Today;
        // These counters exist only for the log line. touchedPatients counts distinct patients,
        // while recordCount counts every record.
        var touchedPatients = new HashSet<int>();
        var recordCount = 0;

        foreach (var (consultationIndex, toothNumber, state, at) in DemoToothRecordRows)
        {
            // Patient index and DaysAgo are read from the consultation row, so the record goes to
            // the same patient as its consultation.
            var snapshot = DemoConsultationRows[consultationIndex];
            AddToothRecord(snapshot.PatientIndex, toothNumber, state,
                snapshot.DaysAgo, at, _demoGraph.Consultations[consultationIndex]);
        }

        foreach (var (patientIndex, toothNumber, state, daysAgo, at) in DemoStandaloneToothRecordRows)
        {
            AddToothRecord(patientIndex, toothNumber, state, daysAgo, at);
        }

        LogDemoToothRecordsSeeded(recordCount, touchedPatients.Count);

        void AddToothRecord(int patientIndex, int rawToothNumber, ToothState state,
            int daysAgo, TimeOnly at, Consultation? snapshotConsultation = null)
        {
            var patient = _demoGraph.Patients[patientIndex];
            touchedPatients.Add(patientIndex);

            Consultation? consultation;
            bool isStandalone;
            // A standalone row's daysAgo counts working days through ResolveWorkingDay, skipping
            // any days missing from DemoWorkingDays. A bound row instead takes its consultation's
            // calendar date as it is.
            if (snapshotConsultation is not null)
            {
                consultation = snapshotConsultation;
                isStandalone = false;
            }
            else
            {
                // Standalone: a self-contained, well-dated consultation
                // anchored to a working day, so the ardoise appears in that
                // week's journal.
                consultation = new Consultation
                {
                    Practitioner = patient.Practitioner!,
                    Date = ResolveWorkingDay(today, -daysAgo),
                    Reason = "Note rapide",
                    Observation = null,
                    CreatedAtUtc = now,
                };
                // The new consultation is attached to the patient so it is saved with the graph,
                // next to the record that points at it.
                patient.Consultations.Add(consultation);
                isStandalone = true;
            }

            // RecordedAt combines the consultation's date with the row's time of day, so the
            // record falls on the same day as its consultation.
            patient.ToothRecords.Add(new ToothRecord
            {
                Consultation = consultation,
                FdiNumber = rawToothNumber,
                State = state,
                RecordedAt = consultation.Date.ToDateTime(at),
                CreatedAtUtc = now,
            });
            recordCount++;
        }
    }

    /// <summary>
    /// Seeds two demo plans: a Draft plan and an InProgress plan with its
    /// sessions, consent given by the admin account.
    /// </summary>
    private async Task SeedDemoTreatmentPlansAsync(CancellationToken cancellationToken)
    {
        var demo = _demoGraph;
        if (demo is null || await _db.TreatmentPlans.AnyAsync(cancellationToken)) return;

        // Local is searched before the database, so an admin created earlier in the same run is
        // found. With no admin user, no plan is seeded.
        var admin = _db.Users.Local.FirstOrDefault(u => u.Username == AdminUsername)
                    ?? await _db.Users.FirstOrDefaultAsync(u => u.Username == AdminUsername, cancellationToken);
        if (admin is null) return;

        // Besides CreatedAtUtc, now gives the consent time: midnight of the current UTC date, 152
        // days back, plus 8 hours.
        var now = _clock.UtcNow;

        // ---- Draft plan (patient index 2). PlannedFee snapshots the catalog price.
        var draftPlan = new TreatmentPlan
        {
            Patient = demo.Patients[2],
            Status = TreatmentPlanStatus.Draft,
            Label = DraftPlanLabel,
            CreatedAtUtc = now,
        };
        // Unknown act codes are skipped. PlannedFee copies the catalog price at seeding time, so
        // later price changes do not alter it.
        foreach (var (actCode, toothNumber) in DemoDraftPlanItemRows)
        {
            if (!demo.Catalog.TryGetValue(actCode, out var act)) continue;
            draftPlan.Items.Add(new TreatmentPlanItem
            {
                DentalAct = act,
                ToothNumber = toothNumber,
                PlannedFee = act.Price,
            });
        }

        // ---- InProgress plan (patient index 0) with its sessions; items
        // link to the performed acts of the rows they name.
        var inProgressPlan = new TreatmentPlan
        {
            Patient = demo.Patients[0],
            Status = TreatmentPlanStatus.InProgress,
            Label = InProgressPlanLabel,
            ConsentAtUtc = now.Date.AddDays(-152).AddHours(8),
            ConsentByUser = admin,
            CreatedAtUtc = now,
        };

        // Sessions are keyed by sequence number so items can name their session. Two rows with the
        // same number would make Add throw.
        var sessionBySequence = new Dictionary<int, TreatmentSession>(DemoInProgressSessionRows.Length);
        foreach (var (sequenceNumber, label, isDone) in DemoInProgressSessionRows)
        {
            var session = new TreatmentSession
            {
                SequenceNumber = sequenceNumber,
                Label = label,
                IsDone = isDone,
            };
            inProgressPlan.Sessions.Add(session);
            sessionBySequence.Add(sequenceNumber, session);
        }

        // PlannedFee anchors to the catalog act Price.
        foreach (var (actCode, toothNumber, sessionSequenceNumber, performedActRow) in DemoInProgressPlanItemRows)
        {
            // An item whose session number matches no session row gets a null TreatmentSession
            // through GetValueOrDefault.
            if (!demo.Catalog.TryGetValue(actCode, out var act)) continue;
            var item = new TreatmentPlanItem
            {
                DentalAct = act,
                ToothNumber = toothNumber,
                PlannedFee = act.Price,
                TreatmentSession = sessionBySequence.GetValueOrDefault(sessionSequenceNumber),
            };
            // When the row names a performed act row that was actually created, the act is tied to
            // the item and given the item's session, so both sides point at the same session.
            if (performedActRow is { } row
                && demo.PerformedActsByRow.TryGetValue(row, out var performedAct))
            {
                item.PerformedAct = performedAct;
                performedAct.TreatmentSession = item.TreatmentSession;
            }
            inProgressPlan.Items.Add(item);
        }

        var plans = new[] { draftPlan, inProgressPlan };
        // Adding the plans also brings in their items and sessions through the object graph.
        _db.TreatmentPlans.AddRange(plans);

        var itemCount = plans.Sum(p => p.Items.Count);
        var sessionCount = plans.Sum(p => p.Sessions.Count);
        LogDemoTreatmentPlansSeeded(plans.Length, itemCount, sessionCount);
    }

    /// <summary>
    /// Seeds the fixed demo appointments on working days; cancelled ones
    /// carry <see cref="DemoCancelReason"/>. Pending treatment sessions are
    /// then linked to upcoming appointments.
    /// </summary>
    private async Task SeedDemoAppointmentsAsync(CancellationToken cancellationToken)
    {
        var demo = _demoGraph;
        if (demo is null || await _db.Appointments.AnyAsync(cancellationToken)) return;

        var openPractitioners = await _db.Practitioners
                                    .Where(p => p.IsActive)
                                    .OrderBy(p => p.Id)
                                    .ToListAsync(cancellationToken);
        // Saved active practitioners come first. Local is used only when the query finds none, for
        // example when practitioners were added in this same run.
        if (openPractitioners.Count == 0)
        {
            openPractitioners = _db.Practitioners.Local
                                     .Where(p => p.IsActive)
                                     .OrderBy(p => p.Id)
                                     .ToList();
        }
        // With no active practitioner anywhere, neither appointments nor session links are
        // created.
        if (openPractitioners.Count == 0) return;

        var now = _clock.UtcNow;
        var today = _clock.Today;

        // ---- Appointments ------------------------------------------
        // Round-robin against the practitioner pool so a single-chair
        // clinic still sees every row assigned to the same doctor.
        var appointments = new List<Appointment>(DemoAppointmentRows.Length);
        // Row i goes to practitioner i modulo the pool size. With three practitioners, row 4 goes
        // to the second one, and with one practitioner every row goes to that one.
        for (var i = 0; i < DemoAppointmentRows.Length; i++)
        {
            var (daysOffset, at, minutes, patientIndex, status, reason, reminderOptIn) = DemoAppointmentRows[i];
            // daysOffset counts working days, so an appointment never lands on a day missing from
            // DemoWorkingDays, except when the offset is 0 and today is kept.
            var workDay = ResolveWorkingDay(today, daysOffset);
            var start = workDay.ToDateTime(at);
            var appointment = new Appointment
            {
                Patient = demo.Patients[patientIndex],
                Practitioner = openPractitioners[i % openPractitioners.Count],
                StartAt = start,
                EndAt = start.AddMinutes(minutes),
                Reason = reason,
                Status = status,
                ReminderOptIn = reminderOptIn,
                CancelReason = status == AppointmentStatus.Cancelled ? DemoCancelReason : null,
                CreatedAtUtc = now,
            };
            _db.Appointments.Add(appointment);
            appointments.Add(appointment);
        }

        // This must run after the appointments are added, and it finds the sessions through Local.
        // So sessions are linked only if the treatment plans were seeded earlier in the same run.
        var linkedActCount = LinkDemoTreatmentSessions(appointments, today);
        LogDemoAppointmentsSeeded(appointments.Count, openPractitioners.Count, linkedActCount);
    }

    private int LinkDemoTreatmentSessions(
        IReadOnlyList<Appointment> appointments,
        DateOnly today)
    {
        // Only pending sessions without an appointment are candidates, taken in ascending
        // SequenceNumber order across all plans.
        var sessions = _db.TreatmentSessions.Local
                          .Where(s => !s.IsDone && s.Appointment is null)
                          .OrderBy(s => s.SequenceNumber)
                          .ToList();
        if (sessions.Count == 0) return 0;

        var linkedAppointments = new HashSet<Appointment>();
        var linked = 0;
        foreach (var session in sessions)
        {
            // At most two sessions get linked.
            if (linked == 2) break;
            var patient = session.TreatmentPlan?.Patient;
            if (patient is null) continue;

            // Appointments are searched in row order, not date order. A match must belong to the
            // session's patient, be Scheduled or Confirmed, start strictly after today and not be
            // used yet, so each appointment serves one session at most.
            var appt = appointments.FirstOrDefault(a =>
                a.Patient == patient
                && a.Status is AppointmentStatus.Scheduled or AppointmentStatus.Confirmed
                && DateOnly.FromDateTime(a.StartAt) > today
                && !linkedAppointments.Contains(a));
            if (appt is null) continue;

            session.Appointment = appt;
            linkedAppointments.Add(appt);
            linked++;
        }
        return linked;
    }

    /// <summary>
    /// Resolves 'today + offset' working days forward (negative = backward),
    /// skipping non-working days.
    /// </summary>
    private static DateOnly ResolveWorkingDay(DateOnly today, int workingDayOffset)
    {
        // Offset 0 returns today unchanged, even if today is not a working day. Any other offset
        // steps one calendar day at a time and counts only days listed in DemoWorkingDays. With
        // offset -2 the loop walks back until two such days have been passed.
        var step = workingDayOffset < 0 ? -1 : 1;
        var remaining = Math.Abs(workingDayOffset);
        var day = today;
        while (remaining > 0)
        {
            day = day.AddDays(step);
            if (Array.IndexOf(DemoWorkingDays, day.DayOfWeek) >= 0) remaining--;
        }
        return day;
    }

    /// <summary>
    /// Seeds today's waiting queue: walk-ins plus entries linked to the
    /// demo patients' appointments of the day. ArrivalAt / CalledAt /
    /// StartedAt / DoneAt scale linearly with the day's elapsed time, and
    /// the rank runs 1..N in row order.
    /// </summary>
    private async Task SeedDemoWaitingQueueAsync(CancellationToken cancellationToken)
    {
        if (_demoGraph is null
            || await _db.WaitingQueueEntries.AnyAsync(cancellationToken)) return;

        var now = _clock.UtcNow;
        var datasetNow = _clock.LocalNow;
        var today = _clock.Today;
        var dayStart = today.ToDateTime(TimeOnly.MinValue);

        // Scaling factor from "how far through the day we are" (0..1) to
        // the seeded minute offset. Midnight boots hit scale 0: every
        // offset maps to midnight, nothing crashes.
        var maxElapsedMinutes = DemoWaitingQueueRows.Max(row => row.ArrivalMinuteOffset);
        // Clamped at zero, so a local clock earlier than today's start gives scale 0 rather than a
        // negative one.
        var dayElapsedMinutes = Math.Max((datasetNow - dayStart).TotalMinutes, 0);
        var scale = dayElapsedMinutes >= maxElapsedMinutes
            ? 1.0
            : dayElapsedMinutes / maxElapsedMinutes;

        // Today's appointments, matched per patient for the rows linked to today.
        var seededAppointments = _db.Appointments.Local
                                    .Where(a => DateOnly.FromDateTime(a.StartAt) == today)
                                    .ToList();

        var rank = 0;
        var waitingCount = 0;
        foreach (var (patientIndex, arrivalMinute, calledMinute, startedMinute, doneMinute, status, isEmergency, linkedToToday) in DemoWaitingQueueRows)
        {
            var patient = _demoGraph.Patients[patientIndex];
            // The rank is increased before use, so the first row gets 1. The ticket number always
            // equals the rank.
            rank++;
            // Only Waiting and Called entries count as still waiting for the log.
            if (status is WaitingStatus.Waiting or WaitingStatus.Called)
            {
                waitingCount++;
            }

            // The patient's first appointment of today is linked. If there is none, the entry has
            // no appointment even when the row asks for one.
            var appointment = linkedToToday
                ? seededAppointments.Find(a => a.Patient == patient)
                : null;

            _db.WaitingQueueEntries.Add(new WaitingQueueEntry
            {
                Patient = patient,
                EntryDate = today,
                ArrivalAt = ScaledMinutes(arrivalMinute)!.Value,
                Status = status,
                IsEmergency = isEmergency,
                Rank = rank,
                TicketNumber = rank,
                CalledAt = ScaledMinutes(calledMinute),
                StartedAt = ScaledMinutes(startedMinute),
                DoneAt = ScaledMinutes(doneMinute),
                Appointment = appointment,
                CreatedAtUtc = now,
            });
        }

        LogDemoWaitingQueueSeeded(DemoWaitingQueueRows.Length, waitingCount);

        // Null offsets stay null, so steps not yet reached have no timestamp. Set offsets are
        // scaled from midnight of today.
        DateTime? ScaledMinutes(int? minuteOffset) =>
            minuteOffset is { } minutes
                ? today.ToDateTime(TimeOnly.MinValue).AddMinutes(minutes * scale)
                : null;
    }
}
