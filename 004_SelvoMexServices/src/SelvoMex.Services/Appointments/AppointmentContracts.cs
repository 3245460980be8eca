/*
 * Declares the appointment service contract, the error code strings it reports and the status enum
 * for its results. Reads take optional filters and return DTOs directly. Create, update, status
 * change and cancel calls take an AppointmentActionContext and wrap their output in
 * AppointmentOperationResult, whose status comes from AppointmentOperationStatus.
 */
using SelvoMex.Domain.Contracts.Appointments;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Enums;
using SelvoMex.Domain.Events;

namespace SelvoMex.Services.Appointments;

public interface IAppointmentService
{
    /// <summary>
    /// All four filters are nullable and independent. Only the token has a default, so callers pass
    /// each filter explicitly, null included.
    /// </summary>
    Task<IReadOnlyList<AppointmentListItemDto>> GetAppointmentsAsync(
        DateOnly? fromDate,
        DateOnly? toDate,
        int? practitionerId,
        AppointmentStatus? status,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable return gives the caller a plain null rather than an operation result with a
    /// NotFound status.
    /// </summary>
    Task<AppointmentDto?> GetAppointmentAsync(int appointmentId, CancellationToken cancellationToken = default);

    Task<AgendaDto> GetAgendaAsync(
        DateOnly? fromDate,
        DateOnly? toDate,
        int? practitionerId,
        CancellationToken cancellationToken = default);

    Task<AgendaSettingsDto> GetAgendaSettingsAsync(CancellationToken cancellationToken = default);

    Task<AppointmentOperationResult<AppointmentSaveResultDto>> CreateAsync(
        CreateAppointmentRequest request,
        AppointmentActionContext context,
        CancellationToken cancellationToken = default);

    Task<AppointmentOperationResult<AppointmentSaveResultDto>> UpdateAsync(
        int appointmentId,
        UpdateAppointmentRequest request,
        AppointmentActionContext context,
        CancellationToken cancellationToken = default);

    Task<AppointmentOperationResult<AppointmentDto>> ChangeStatusAsync(
        int appointmentId,
        ChangeAppointmentStatusRequest request,
        AppointmentActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same inputs as ChangeStatusAsync plus deferredEvents, a mutable collection of
    /// EventEnvelope that the caller owns and passes in.
    /// </summary>
    Task<AppointmentOperationResult<AppointmentDto>> ChangeStatusWithDeferredBroadcastAsync(
        int appointmentId,
        ChangeAppointmentStatusRequest request,
        AppointmentActionContext context,
        ICollection<EventEnvelope> deferredEvents,
        CancellationToken cancellationToken = default);

    Task<AppointmentOperationResult<AppointmentDto>> CancelAsync(
        int appointmentId,
        string cancelReason,
        AppointmentActionContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other writes, this takes no action context and returns a bare count rather than
    /// an operation result.
    /// </summary>
    Task<int> ApplyNoShowSweepAsync(CancellationToken cancellationToken = default);
}

public static class AppointmentErrorCodes
{
    public const string PatientRequired = "ERR-M02-01";
    public const string PractitionerRequired = "ERR-M02-02";
    public const string EndBeforeStart = "ERR-M02-03";
    public const string PractitionerConflict = "ERR-M02-04";
    public const string PatientOverlapWarning = "ERR-M02-05";
    public const string CancelReasonRequired = "ERR-M02-06";
    public const string HonoredOutsideAppointmentDay = "ERR-M02-07";
    public const string PastAppointmentNotEditable = "ERR-M02-08";
    public const string OutsideOpeningHoursWarning = "ERR-M02-09";
    public const string CancelReasonTooLong = "ERR-M02-10";
}

public enum AppointmentOperationStatus
{
    Success = 1,
    Invalid = 2,
    NotFound = 3,
    Forbidden = 4,
    Conflict = 5,
    /// <summary>
    /// Ok and Validation share the values of Success and Invalid, so Ok == Success is true and a
    /// switch cannot list both as separate case labels. Numbering starts at 1, so the default value
    /// 0 matches no member.
    /// </summary>
    Ok = Success,
    Validation = Invalid
}
