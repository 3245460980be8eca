namespace SelvoMex.Server.Infrastructure;

/// <summary>
/// The closed catalogue of user error codes (see *Catalogue des codes d'erreur*).
/// Error messages are not a generated exception dump: a failure is replaced by its
/// user code; technical detail, stack traces and SQL are rewritten to that generic
/// message and recorded only at the technical level (see <see cref="ErrorHandlingMiddleware"/>).
/// These are the codes the codebase currently raises, mapped onto the catalogue.
/// </summary>
public static class ErrorCodes
{
    // ===== Patients (M01 - Patients et dossiers médicaux) =====================

    /// <summary>The last name is missing or blank.</summary>
    public const string PatientLastNameRequired = "ERR-M01-01";
    /// <summary>The first name is missing or blank.</summary>
    public const string PatientFirstNameRequired = "ERR-M01-02";
    /// <summary>The phone number is missing or blank.</summary>
    public const string PatientPhoneRequired = "ERR-M01-03";
    /// <summary>The phone number is not a valid Tunisian number.</summary>
    public const string PatientPhoneInvalid = "ERR-M01-04";
    /// <summary>A tooth number in the chart is not a valid FDI number.</summary>
    public const string ToothNumberInvalid = "ERR-M01-05";
    /// <summary>The birth date is in the future.</summary>
    public const string BirthDateInFuture = "ERR-M01-06";
    /// <summary>The patient's age is outside the plausible 0–120 range.</summary>
    public const string AgeOutOfRange = "ERR-M01-07";
    /// <summary>A tooth recorded in the chart does not belong to the patient's dentition.</summary>
    public const string ToothOutsideDentitionMode = "ERR-M01-08";
    /// <summary>No practitioner is designated for the consultation.</summary>
    public const string ConsultationPractitionerRequired = "ERR-M01-09";
    /// <summary>The consultation has a future date.</summary>
    public const string ConsultationDateInFuture = "ERR-M01-10";
    /// <summary>A consultation fee amount, its paid part or its discount is negative.</summary>
    public const string FeeOrDiscountNegative = "ERR-M01-11";
    /// <summary>The treatment-plan act status is missing or not one of the catalogue values.</summary>
    public const string TreatmentPlanNotAcceptable = "ERR-M01-12";
    /// <summary>A patient with the same identity already exists (warning).</summary>
    public const string DuplicatePatientWarning = "ERR-M01-13";
    /// <summary>An item of the medical history has no label.</summary>
    public const string MedicalHistoryLabelRequired = "ERR-M01-14";

    // ===== Appointments (M02 - Agenda & rendez-vous) ==========================

    /// <summary>No patient is given for the appointment.</summary>
    public const string AppointmentPatientRequired = "ERR-M02-01";
    /// <summary>No practitioner is given for the appointment.</summary>
    public const string AppointmentPractitionerRequired = "ERR-M02-02";
    /// <summary>The end time is not after the start time.</summary>
    public const string AppointmentEndBeforeStart = "ERR-M02-03";
    /// <summary>The practitioner already has an appointment in the same time slot.</summary>
    public const string AppointmentPractitionerConflict = "ERR-M02-04";
    /// <summary>The patient already has an appointment at the requested time (warning).</summary>
    public const string AppointmentPatientOverlapWarning = "ERR-M02-05";
    /// <summary>A reason is required to cancel the appointment.</summary>
    public const string AppointmentCancelReasonRequired = "ERR-M02-06";
    /// <summary>The appointment is honored on a day other than its scheduled day.</summary>
    public const string AppointmentHonoredOutsideDay = "ERR-M02-07";
    /// <summary>A past appointment can no longer be edited or moved.</summary>
    public const string AppointmentPastNotEditable = "ERR-M02-08";
    /// <summary>The appointment is scheduled outside the opening hours (warning).</summary>
    public const string AppointmentOutsideOpeningHoursWarning = "ERR-M02-09";

    // ===== Waiting queue (M03 - File d'attente du jour) =======================

    /// <summary>No patient is given for the queue.</summary>
    public const string WaitingQueuePatientRequired = "ERR-M03-01";
    /// <summary>The patient is already in the day's queue.</summary>
    public const string WaitingQueueAlreadyInQueue = "ERR-M03-02";
    /// <summary>The queue is called while no patient is waiting.</summary>
    public const string WaitingQueueCallOutsideWaiting = "ERR-M03-03";
    /// <summary>The queue is removed while the patient is in consultation.</summary>
    public const string WaitingQueueRemoveWhileInConsultation = "ERR-M03-04";
    /// <summary>The queue is completed outside the consultation state.</summary>
    public const string WaitingQueueCompleteOutsideConsultation = "ERR-M03-05";
    /// <summary>The queue concerns a patient that no longer exists.</summary>
    public const string WaitingQueuePatientDeleted = "ERR-M03-06";
    /// <summary>The "urgent" priority invariant is directly violated on the queue.</summary>
    public const string WaitingQueueEmergencyPriorityViolated = "ERR-M03-07";

    // ===== Prescriptions (M04) ================================================

    /// <summary>A prescription line has neither a medication nor free text.</summary>
    public const string PrescriptionLineWithoutMedicationOrText = "ERR-M04-01";
    /// <summary>A prescription has no line.</summary>
    public const string PrescriptionWithoutLine = "ERR-M04-02";
    /// <summary>A line has neither a dosage nor an ordonnance mention.</summary>
    public const string PrescriptionDosageRequired = "ERR-M04-03";
    /// <summary>The same medication appears twice on a prescription.</summary>
    public const string MedicationDuplicate = "ERR-M04-04";
    /// <summary>A weight-based dose is invalid (non-positive weight or mg/kg).</summary>
    public const string DoseWeightInvalid = "ERR-M04-05";
    /// <summary>The selected pediatric dose falls outside its age/weight range.</summary>
    public const string DoseSelectedOutOfRange = "ERR-M04-06";
    /// <summary>A template is created with a name already used.</summary>
    public const string PrescriptionTemplateNameDuplicate = "ERR-M04-07";
    /// <summary>An adverse association was detected between two lines (warning).</summary>
    public const string PrescriptionInteractionWarning = "ERR-M04-08";
    /// <summary>The prescription is generated only when it is printed (no separate save).</summary>
    public const string PrescriptionPrinted = "ERR-M04-09";
    /// <summary>An allergy was identified on a prescription line (alert, but printable).</summary>
    public const string PrescriptionAllergyDetected = "ERR-M04-10";

    // ===== Accounts and authentication (M16) ==================================

    /// <summary>The username is unknown or the password is wrong (the same message, ambiguously distinguishable).</summary>
    public const string InvalidCredentials = "ERR-M16-01";
    /// <summary>The account is disabled and does not allow connecting.</summary>
    public const string AccountDisabled = "ERR-M16-02";
    /// <summary>Too many connection attempts; the account is temporarily blocked.</summary>
    public const string TooManyAttempts = "ERR-M16-03";
    /// <summary>The new password does not meet the password policy.</summary>
    public const string PasswordPolicyViolated = "ERR-M16-04";
    /// <summary>The password confirmation does not match the new password.</summary>
    public const string PasswordConfirmationMismatch = "ERR-M16-05";
    /// <summary>The current password given to change the password is wrong.</summary>
    public const string WrongPassword = "ERR-M16-06";
    /// <summary>The permission check on the server denied access to the action.</summary>
    public const string AccessDenied = "ERR-M16-07";
    /// <summary>The session has expired; connection must be restored.</summary>
    public const string SessionExpired = "ERR-M16-12";

    // ===== Services (concurrency and unclassified errors) =====================

    /// <summary>The notified info is outdated: the requested action no longer applies to the patient's state.</summary>
    public const string StaleState = "ERR-CON-01";
    /// <summary>Unclassified error: the message is entirely managed on the server side.</summary>
    public const string UnexpectedError = "ERR-SYS-01";

    // ===== Backups (M17) ======================================================

    /// <summary>A backup is already in progress; a second one cannot run at the same time.</summary>
    public const string BackupAlreadyRunning = "ERR-M17-06";

    // ===== Security parameters (M18) ==========================================

    /// <summary>The French (etablissement) name is missing or blank.</summary>
    public const string CabinetNameFrRequired = "ERR-M18-01";
    /// <summary>The Arabic (etablissement) name is missing or blank.</summary>
    public const string CabinetNameArRequired = "ERR-M18-02";
    /// <summary>The logo is not a valid image, or is too large.</summary>
    public const string CabinetLogoInvalid = "ERR-M18-03";
    /// <summary>A setting value is invalid for its type (not a number, invalid pattern, empty non-client setting).</summary>
    public const string SettingValueInvalid = "ERR-M18-13";

    // ===== Medical documents (M05) ============================================

    /// <summary>The certificate covers an empty period: the end is not after the start.</summary>
    public const string DocumentEmptyPeriod = "ERR-M05-02";
    /// <summary>The consultation hours are inconsistent on the attestation.</summary>
    public const string DocumentInconsistentHours = "ERR-M05-03";
    /// <summary>The original of the archived document is missing from the secure deposit.</summary>
    public const string DocumentArchivedFileMissing = "ERR-M05-06";

    // ===== Payments and patient account (M06) =================================

    /// <summary>The payment recorded on the account has no positive amount.</summary>
    public const string PaymentAmountNotPositive = "ERR-M06-01";
    /// <summary>The payment exceeds the remaining balance.</summary>
    public const string PaymentAmountExceedsBalance = "ERR-M06-02";
    /// <summary>Only the administrator may record a discount.</summary>
    public const string PaymentDiscountForbidden = "ERR-M06-03";
    /// <summary>The discount exceeds the remaining balance (the account cannot go negative).</summary>
    public const string PaymentDiscountExceedsDue = "ERR-M06-04";
    /// <summary>A payment plan is already active on this patient.</summary>
    public const string PaymentScheduleAlreadyActive = "ERR-M06-05";
    /// <summary>The sum of the installments does not equal the agreed total amount.</summary>
    public const string PaymentScheduleTotalMismatch = "ERR-M06-06";
    /// <summary>An installment has an inconsistent period, date or amount.</summary>
    public const string PaymentScheduleDatesInvalid = "ERR-M06-07";
    /// <summary>Only the administrator may annul a payment.</summary>
    public const string PaymentReversalForbidden = "ERR-M06-08";
    /// <summary>The payment has already been annulled.</summary>
    public const string PaymentAlreadyReversed = "ERR-M06-09";
    /// <summary>The patient's account has already been written off.</summary>
    public const string PaymentWrittenOff = "ERR-M06-11";
    /// <summary>The payment can no longer be annulled (its recording date is too old).</summary>
    public const string PaymentReversalNotReversible = "ERR-M06-12";

    // ===== Entry of clinical acts (M05) =======================================

    /// <summary>The treatment plan has no act to invoice.</summary>
    public const string BillingEmptyTreatmentPlan = "ERR-M05-07";
    /// <summary>The treatment plan has already been invoiced.</summary>
    public const string BillingActAlreadyInvoiced = "ERR-M05-08";
    /// <summary>None of the chosen acts can be invoiced.</summary>
    public const string BillingNothingToInvoice = "ERR-M05-09";
}
