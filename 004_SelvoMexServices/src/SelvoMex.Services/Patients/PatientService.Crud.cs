/*
 * Creates, updates and soft-deletes patients, and manages their consultations (with performed
 * acts) and medical-history entries through the shared EF Core context and injected clock. Each
 * write first trims and validates its input and checks the target exists. Problems come back as a
 * result with a status and error code, not an exception; only null arguments throw. Consultation
 * writes run in one transaction: save the consultation and acts, audit pricing adjustments, lock
 * and recompute the patient's receivable ledger, then commit. Only after the commit is the linked
 * waiting-queue entry completed.
 */
using System.Text.Json;
using SelvoMex.Data;
using SelvoMex.Domain.Abstractions;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using SelvoMex.Services.Payments;
using SelvoMex.Services.WaitingQueue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace SelvoMex.Services.Patients;

public sealed partial class PatientService(
    SelvoMexDbContext db,
    IClock clock,
    IWaitingQueueService waitingQueue,
    ILogger<PatientService> logger
) : IPatientService
{
    public const int DefaultPageSize = 50;

    private const int MaxPageSize = 200;
    private const int MaxDuplicateCandidates = 5;
    private const int MaxDentalActResults = 200;
    private const int MinPhoneDigits = 8;
    private const int MaxPhoneDigits = 10;
    private const int MinAgeYears = 0;
    private const int MaxAgeYears = 120;
    private const string PatientSequenceCode = "PAT";
    private const int ContinuousSequenceYear = 0;
    private const string BarcodePrefix = "P-";
    /// <summary>
    /// Standard numeric format that zero-pads an integer to six digits, so 42 formats as 000042.
    /// </summary>
    private const string BarcodeNumberFormat = "D6";
    private const string DeleteAction = "Delete";
    private const string UpdateAction = "Update";
    private const string DiscountAction = "Discount";

    /// <summary>
    /// Only the context and clock are copied into fields; waitingQueue and logger are used directly
    /// as captured primary-constructor parameters.
    /// </summary>
    private readonly SelvoMexDbContext _db = db;
    private readonly IClock _clock = clock;

    /// <summary>
    /// Validates identity, optionally blocks on likely duplicates, allocates a barcode and inserts
    /// the patient inside a transaction, then reloads the stored record as the returned detail.
    /// </summary>
    public async Task<PatientOperationResult<PatientDetailDto>> CreateAsync(
        CreatePatientRequest request,
        PatientActionContext context,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        // Null names and phone become empty strings so validation sees a value. The trimmed values
        // are the ones checked for duplicates and stored.
        var lastName = request.LastName?.Trim() ?? string.Empty;
        var firstName = request.FirstName?.Trim() ?? string.Empty;
        var phone = request.Phone?.Trim() ?? string.Empty;

        // Validation runs before any database access. Today comes from the injected clock, so
        // birth-date and age checks follow that clock rather than the machine date.
        var identityError = ValidateIdentity(
            lastName,
            firstName,
            phone,
            request.BirthDate,
            request.AgeYears,
            _clock.Today
        );

        if (identityError is not null)
        {
            return new PatientOperationResult<PatientDetailDto>(
                PatientOperationStatus.Invalid,
                null,
                identityError
            );
        }

        // When the caller has not confirmed, matching patients are returned with DuplicateDetected
        // and ERR-M01-13. The caller can show them and resubmit with ConfirmDuplicate set to skip
        // this check. No patient id exists yet, so none is excluded.
        if (!request.ConfirmDuplicate)
        {
            var duplicates = await FindDuplicatesAsync(
                excludedPatientId: null,
                phone,
                lastName,
                firstName,
                cancellationToken
            );

            if (duplicates.Count > 0)
            {
                return new PatientOperationResult<PatientDetailDto>(
                    PatientOperationStatus.DuplicateDetected,
                    null,
                    "ERR-M01-13",
                    duplicates
                );
            }
        }

        // Either an explicit birth date or an age in years yields the stored date. The paired flag
        // records whether that date is only an estimate.
        var (birthDate, isBirthDateEstimated) = ResolveBirthDate(
            request.BirthDate,
            request.AgeYears
        );

        var now = _clock.UtcNow;

        // Anything the barcode allocation writes through the context shares this transaction with
        // the insert. If the save throws, disposal without commit rolls both back.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

        var barcode = await AllocateBarcodeAsync(cancellationToken);

        // Create sets no Phone2, PractitionerId, Email or Address; those fields are written only
        // by UpdateAsync.
        var patient = new Patient
        {
            LastName = lastName,
            FirstName = firstName,
            Phone = phone,
            Barcode = barcode,
            Gender = request.Gender,
            BirthDate = birthDate,
            IsBirthDateEstimated = isBirthDateEstimated,
            WilayaId = request.WilayaId,
            BloodType = Normalize(request.BloodType),
            NationalId = Normalize(request.NationalId),
            Notes = Normalize(request.Notes),
            CreatedAtUtc = now,
            CreatedByUserId = context.UserId,
        };

        _db.Patients.Add(patient);
        await _db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        LogPatientCreated(patient.Id);

        // The reload runs after commit, so the detail returned to the caller is built from the
        // saved row, not from the in-memory entity.
        var detail = await GetAsync(patient.Id, cancellationToken);

        return new PatientOperationResult<PatientDetailDto>(
            PatientOperationStatus.Success,
            detail
        );
    }

    /// <summary>
    /// Update has no duplicate check and no explicit transaction; it overwrites every editable
    /// field with the request values in a single save.
    /// </summary>
    public async Task<PatientOperationResult<PatientDetailDto>> UpdateAsync(
        int patientId,
        UpdatePatientRequest request,
        PatientActionContext context,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        var lastName = request.LastName?.Trim() ?? string.Empty;
        var firstName = request.FirstName?.Trim() ?? string.Empty;
        var phone = request.Phone?.Trim() ?? string.Empty;

        // Validation precedes the lookup, so invalid input for a missing id reports Invalid rather
        // than NotFound.
        var identityError = ValidateIdentity(
            lastName,
            firstName,
            phone,
            request.BirthDate,
            request.AgeYears,
            _clock.Today
        );

        if (identityError is not null)
        {
            return new PatientOperationResult<PatientDetailDto>(
                PatientOperationStatus.Invalid,
                null,
                identityError
            );
        }

        var patient = await _db.Patients.FirstOrDefaultAsync(
            p => p.Id == patientId,
            cancellationToken
        );

        if (patient is null)
        {
            return new PatientOperationResult<PatientDetailDto>(
                PatientOperationStatus.NotFound
            );
        }

        var (birthDate, isBirthDateEstimated) = ResolveBirthDate(
            request.BirthDate,
            request.AgeYears
        );

        patient.LastName = lastName;
        patient.FirstName = firstName;
        patient.Phone = phone;
        // Optional fields are replaced through Normalize on every update, so whatever the request
        // carries for them replaces the stored value.
        patient.Phone2 = Normalize(request.Phone2);
        patient.Gender = request.Gender;
        patient.BirthDate = birthDate;
        patient.IsBirthDateEstimated = isBirthDateEstimated;
        patient.WilayaId = request.WilayaId;
        patient.PractitionerId = request.PractitionerId;
        patient.BloodType = Normalize(request.BloodType);
        patient.NationalId = Normalize(request.NationalId);
        patient.Email = Normalize(request.Email);
        patient.Address = Normalize(request.Address);
        patient.Notes = Normalize(request.Notes);
        patient.UpdatedAtUtc = _clock.UtcNow;
        patient.UpdatedByUserId = context.UserId;

        await _db.SaveChangesAsync(cancellationToken);
        LogPatientUpdated(patient.Id);

        var detail = await GetAsync(patient.Id, cancellationToken);

        return new PatientOperationResult<PatientDetailDto>(
            PatientOperationStatus.Success,
            detail
        );
    }

    /// <summary>
    /// Soft delete restricted to admins. The row stays, flagged IsDeleted with the time and user,
    /// and an audit entry is written in the same save.
    /// </summary>
    public async Task<PatientOperationResult> DeleteAsync(
        int patientId,
        PatientActionContext context,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(context);

        // The role check comes before the lookup, so a non-admin gets Forbidden even for an id
        // that does not exist.
        if (context.Role != UserRole.Admin)
        {
            return new PatientOperationResult(PatientOperationStatus.Forbidden);
        }

        var patient = await _db.Patients.FirstOrDefaultAsync(
            p => p.Id == patientId,
            cancellationToken
        );

        if (patient is null)
        {
            return new PatientOperationResult(PatientOperationStatus.NotFound);
        }

        patient.IsDeleted = true;
        patient.DeletedAtUtc = _clock.UtcNow;
        patient.DeletedByUserId = context.UserId;

        // The audit entry is added before SaveChangesAsync so the flag change and the log row are
        // stored by the same call. No old or new value is recorded.
        AddAuditLog(
            entity: "Patient",
            entityId: patient.Id,
            action: DeleteAction,
            context: context,
            oldValue: null,
            newValue: null
        );

        await _db.SaveChangesAsync(cancellationToken);
        LogPatientDeleted(patient.Id, context.UserId);

        return new PatientOperationResult(PatientOperationStatus.Success);
    }

    /// <summary>
    /// Lists a patient's consultations newest first. Id descending breaks ties between
    /// consultations on the same date, so the order is stable. The database query is projected
    /// first, and ToDto maps the rows in memory.
    /// </summary>
    public async Task<IReadOnlyList<ConsultationDto>> GetConsultationsAsync(
        int patientId,
        CancellationToken cancellationToken = default
    )
    {
        var consultations = await ProjectConsultations(
            _db.Consultations
                .AsNoTracking()
                .Where(c => c.PatientId == patientId)
                .OrderByDescending(c => c.Date)
                .ThenByDescending(c => c.Id)
        ).ToListAsync(cancellationToken);

        return consultations.Select(ToDto).ToList();
    }

    /// <summary>
    /// Records a consultation with its performed acts, then brings the patient's receivable ledger
    /// up to date, all in one transaction.
    /// </summary>
    public async Task<PatientOperationResult<ConsultationDto>> CreateConsultationAsync(
        int patientId,
        CreateConsultationRequest request,
        PatientActionContext context,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        // A missing patient returns NotFound before the request is validated.
        var patientExists = await _db.Patients.AnyAsync(p => p.Id == patientId, cancellationToken);

        if (!patientExists)
        {
            return new PatientOperationResult<ConsultationDto>(PatientOperationStatus.NotFound);
        }

        // A null act list is treated as empty so validation and act insertion can iterate it.
        var acts = request.Acts ?? Array.Empty<CreatePerformedActRequest>();
        var validation = await ValidateConsultationAsync(request, acts, cancellationToken);
        if (validation.ErrorCode is not null)
        {
            return new PatientOperationResult<ConsultationDto>(
                PatientOperationStatus.Invalid,
                null,
                validation.ErrorCode
            );
        }

        // Validation can return no catalog prices without an error code; that case is reported as
        // NotFound.
        var catalogPricesCts = validation.CatalogPricesCts;
        if (catalogPricesCts is null)
            return new PatientOperationResult<ConsultationDto>(PatientOperationStatus.NotFound);

        var now = _clock.UtcNow;

        var consultation = new Consultation
        {
            PatientId = patientId,
            PractitionerId = request.PractitionerId,
            Date = request.Date,
            Reason = Normalize(request.Reason),
            CausalToothNumber = request.CausalToothNumber,
            Observation = Normalize(request.Observation),
            WaitingQueueEntryId = request.WaitingQueueEntryId,
            CreatedAtUtc = now,
            CreatedByUserId = context.UserId,
        };

        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

        _db.Consultations.Add(consultation);
        var addedActs = AddPerformedActs(consultation, acts, catalogPricesCts, context, now);
        // This first save writes the consultation and its acts. The pricing audit only runs after
        // that, and a second save stores its entries.
        await _db.SaveChangesAsync(cancellationToken);

        AuditPricingAdjustments(addedActs, acts, catalogPricesCts, context);

        await _db.SaveChangesAsync(cancellationToken);

        // The patient's ledger is locked and then recomputed inside the same transaction. The
        // recomputed balances go out in the third save, just before the commit.
        await ReceivableLedger.LockAsync(_db, patientId, cancellationToken);
        await ReceivableLedger.RecomputeAsync(_db, _clock, patientId, cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);

        await transaction.CommitAsync(cancellationToken);

        LogConsultationCreated(consultation.Id, patientId, acts.Count);

        // Queue completion runs after the commit and outside the transaction. If it fails, the
        // consultation and ledger changes are already saved.
        if (request.WaitingQueueEntryId is { } queueEntryId)
        {
            await waitingQueue.CompleteFromConsultationAsync(
                queueEntryId,
                patientId,
                context.UserId,
                context.WorkstationId,
                cancellationToken
            );
        }

        var detail = await LoadConsultationAsync(consultation.Id, cancellationToken);

        return new PatientOperationResult<ConsultationDto>(
            PatientOperationStatus.Success,
            detail
        );
    }

    /// <summary>
    /// Rewrites a consultation's header fields, adds the requested acts, and audits the before and
    /// after state. It then recomputes the ledger of the consultation's own patient, in one
    /// transaction.
    /// </summary>
    public async Task<PatientOperationResult<ConsultationDto>> UpdateConsultationAsync(
        int consultationId,
        CreateConsultationRequest request,
        PatientActionContext context,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        // Existing performed acts are loaded so both snapshots and AddPerformedActs see them.
        // PatientId and WaitingQueueEntryId are never changed here, and no queue entry is
        // completed.
        var consultation = await _db.Consultations
            .Include(c => c.PerformedActs)
            .FirstOrDefaultAsync(c => c.Id == consultationId, cancellationToken);

        if (consultation is null)
        {
            return new PatientOperationResult<ConsultationDto>(PatientOperationStatus.NotFound);
        }

        var acts = request.Acts ?? Array.Empty<CreatePerformedActRequest>();
        var validation = await ValidateConsultationAsync(request, acts, cancellationToken);
        if (validation.ErrorCode is not null)
        {
            return new PatientOperationResult<ConsultationDto>(
                PatientOperationStatus.Invalid,
                null,
                validation.ErrorCode
            );
        }

        var catalogPricesCts = validation.CatalogPricesCts;
        if (catalogPricesCts is null)
            return new PatientOperationResult<ConsultationDto>(PatientOperationStatus.NotFound);

        // The snapshot is taken before any field changes so the audit's old value matches what is
        // stored.
        var before = ToSnapshot(consultation);
        var now = _clock.UtcNow;

        consultation.PractitionerId = request.PractitionerId;
        consultation.Date = request.Date;
        consultation.Reason = Normalize(request.Reason);
        consultation.CausalToothNumber = request.CausalToothNumber;
        consultation.Observation = Normalize(request.Observation);
        consultation.UpdatedAtUtc = now;
        consultation.UpdatedByUserId = context.UserId;

        // The header changes above are only tracked in memory until now; they are written by the
        // first save inside this transaction.
        await using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);

        var addedActs = AddPerformedActs(consultation, acts, catalogPricesCts, context, now);

        // The new snapshot is serialized after the acts are added, so the audit's new value
        // includes both header and act changes.
        AddAuditLog(
            entity: "Consultation",
            entityId: consultation.Id,
            action: UpdateAction,
            context: context,
            oldValue: JsonSerializer.Serialize(before, AuditJsonOptions),
            newValue: JsonSerializer.Serialize(ToSnapshot(consultation), AuditJsonOptions)
        );

        await _db.SaveChangesAsync(cancellationToken);

        AuditPricingAdjustments(addedActs, acts, catalogPricesCts, context);

        await _db.SaveChangesAsync(cancellationToken);

        await ReceivableLedger.LockAsync(_db, consultation.PatientId, cancellationToken);
        await ReceivableLedger.RecomputeAsync(_db, _clock, consultation.PatientId, cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);

        await transaction.CommitAsync(cancellationToken);

        LogConsultationUpdated(consultation.Id, acts.Count);

        var detail = await LoadConsultationAsync(consultation.Id, cancellationToken);

        return new PatientOperationResult<ConsultationDto>(
            PatientOperationStatus.Success,
            detail
        );
    }

    /// <summary>
    /// Reads a patient's medical-history entries sorted by label. The database query selects only
    /// the needed columns into an anonymous type, and the DTOs are built in memory.
    /// </summary>
    public async Task<IReadOnlyList<MedicalHistoryDto>> GetMedicalHistoriesAsync(
        int patientId,
        CancellationToken cancellationToken = default
    )
    {
        var histories = await _db.MedicalHistories
            .AsNoTracking()
            .Where(m => m.PatientId == patientId)
            .OrderBy(m => m.Label)
            .Select(m => new
            {
                m.Id,
                m.PatientId,
                m.Type,
                m.Label,
                m.IsCritical,
                m.Notes,
                m.CreatedAtUtc,
            })
            .ToListAsync(cancellationToken);

        return histories
            .Select(m => new MedicalHistoryDto(
                m.Id,
                m.PatientId,
                m.Type,
                m.Label,
                m.IsCritical,
                m.Notes,
                m.CreatedAtUtc
            ))
            .ToList();
    }

    /// <summary>
    /// Adds one medical-history entry. A blank label is rejected with ERR-M01-14 before the patient
    /// lookup.
    /// </summary>
    public async Task<PatientOperationResult<MedicalHistoryDto>> CreateMedicalHistoryAsync(
        int patientId,
        CreateMedicalHistoryRequest request,
        PatientActionContext context,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(context);

        var label = request.Label?.Trim() ?? string.Empty;

        if (label.Length == 0)
        {
            return new PatientOperationResult<MedicalHistoryDto>(
                PatientOperationStatus.Invalid,
                null,
                "ERR-M01-14"
            );
        }

        var patientExists = await _db.Patients.AnyAsync(p => p.Id == patientId, cancellationToken);

        if (!patientExists)
        {
            return new PatientOperationResult<MedicalHistoryDto>(
                PatientOperationStatus.NotFound
            );
        }

        var history = new MedicalHistory
        {
            PatientId = patientId,
            Type = request.Type,
            Label = label,
            IsCritical = request.IsCritical ?? IsCriticalByDefault(request.Type),
            Notes = Normalize(request.Notes),
            CreatedAtUtc = _clock.UtcNow,
            CreatedByUserId = context.UserId,
        };

        _db.MedicalHistories.Add(history);
        await _db.SaveChangesAsync(cancellationToken);
        LogMedicalHistoryCreated(history.Id, patientId, history.IsCritical);

        // The DTO is built from the saved entity, not reloaded, so it carries the Id and values as
        // they stood when SaveChangesAsync returned.
        return new PatientOperationResult<MedicalHistoryDto>(
            PatientOperationStatus.Success,
            new MedicalHistoryDto(
                history.Id,
                history.PatientId,
                history.Type,
                history.Label,
                history.IsCritical,
                history.Notes,
                history.CreatedAtUtc
            )
        );
    }

    /// <summary>
    /// Unlike patient deletion, this removes the row outright, with no role check and no audit
    /// entry.
    /// </summary>
    public async Task<PatientOperationResult> DeleteMedicalHistoryAsync(
        int medicalHistoryId,
        PatientActionContext context,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(context);

        var history = await _db.MedicalHistories.FirstOrDefaultAsync(
            m => m.Id == medicalHistoryId,
            cancellationToken
        );

        if (history is null)
        {
            return new PatientOperationResult(PatientOperationStatus.NotFound);
        }

        _db.MedicalHistories.Remove(history);
        await _db.SaveChangesAsync(cancellationToken);
        // PatientId is read from the in-memory entity, which stays available after it is removed
        // and saved.
        LogMedicalHistoryDeleted(medicalHistoryId, history.PatientId);

        return new PatientOperationResult(PatientOperationStatus.Success);
    }
}
