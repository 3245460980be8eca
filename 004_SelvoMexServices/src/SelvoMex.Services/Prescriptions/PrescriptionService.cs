/*
 * Declares the nested records that the prescription service passes between its steps: alert rules,
 * request validation results with their alert lines, and medication rows.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Prescriptions;

public sealed partial class PrescriptionService : IPrescriptionService
{
    /// <summary>
    /// An alert rule is keyed by an INN and has an optional target INN or medical history type, a
    /// severity, and messages in French and Arabic.
    /// </summary>
    public sealed record AlertRule(
        int Id,
        string Inn,
        string? TargetInn,
        MedicalHistoryType? TargetHistoryType,
        AlertSeverity Severity,
        string MessageFr,
        string MessageAr);

    private sealed record AlertLineSet(IReadOnlyList<AlertLine> Lines, bool HasUnknownMedication);
    private sealed record RequestValidation(
        RequestFailure? Failure,
        IReadOnlyList<AlertLine> Lines)
    {
        /// <summary>
        /// Pairs the failure with an empty line list, so a failed validation carries no alert
        /// lines.
        /// </summary>
        public static RequestValidation Failed(PrescriptionOperationStatus status, string errorCode) =>
            new(new RequestFailure(status, errorCode), []);
    }

    private sealed record RequestFailure(PrescriptionOperationStatus Status, string ErrorCode);

    private sealed record MedicationRow(
        int Id,
        string CommercialName,
        string Inn,
        string Form,
        string Strength,
        string Packaging,
        string AllergyFamily,
        bool IsCustom,
        bool IsActive);

    private sealed record MedicationMatchRow(
        int Id,
        string CommercialName,
        string Strength,
        string Inn,
        string AllergyFamily);
}
