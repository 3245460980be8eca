namespace SelvoMex.App.ViewModels.WaitingRoom;

using System;

using CommunityToolkit.Mvvm.ComponentModel;

using SelvoMex.Domain.Enums;

/// <summary>
/// One row of the waiting queue: a presentation-ready projection of <see cref="SelvoMex.Domain.Contracts.WaitingQueue.WaitingQueueRowDto"/>.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="WaitingTimeText"/>, <see cref="WaitingTimeSeverity"/> and <see cref="WaitingTimeToolTip"/>
/// are observable because the in-process clock raises them on tick: building the description in the
/// ViewModel keeps the AutomationProperties.Name derivable from the displayed text with no parallel
/// formatter.
/// </para>
/// </remarks>
public partial class WaitingQueueRow : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WaitingQueueRow"/> class.
    /// </summary>
    /// <param name="id">Waiting entry identifier.</param>
    /// <param name="patientId">Patient identifier (the navigation key for the dossier link).</param>
    /// <param name="patientFullName">Pre-formatted "Last First" patient name.</param>
    /// <param name="patientPhone">Patient phone, possibly empty.</param>
    /// <param name="arrivalAt">Arrival, on the clinic timezone.</param>
    /// <param name="arrivalText">Pre-formatted arrival time (HH:mm).</param>
    /// <param name="status">Status of the entry.</param>
    /// <param name="statusText">Pre-formatted localized status label.</param>
    /// <param name="isEmergency">True for an emergency entry, which outranks every non-emergency one.</param>
    /// <param name="rankText">Pre-formatted rank badge text, possibly empty.</param>
    /// <param name="ticketText">Pre-formatted ticket label, possibly empty.</param>
    /// <param name="appointmentText">Pre-formatted appointment link text, possibly empty.</param>
    /// <param name="closedAtText">Pre-formatted closed time for terminal entries, possibly empty.</param>
    public WaitingQueueRow(
        int id,
        int patientId,
        string patientFullName,
        string patientPhone,
        DateTime arrivalAt,
        string arrivalText,
        WaitingStatus status,
        string statusText,
        bool isEmergency,
        string rankText,
        string ticketText,
        string appointmentText,
        string closedAtText)
    {
        // Everything assigned here stays fixed for the row's lifetime. Only the three waiting-time
        // properties raise change notifications, so a changed status, name or ticket needs a new
        // row rather than an update to this one.
        this.Id = id;
        this.PatientId = patientId;
        this.PatientFullName = patientFullName;
        this.PatientPhone = patientPhone;
        this.ArrivalAt = arrivalAt;
        this.ArrivalText = arrivalText;
        // IsCalled is computed from Status on every read and needs no notification, because Status
        // cannot change after this assignment.
        this.Status = status;
        this.StatusText = statusText;
        this.IsEmergency = isEmergency;
        this.RankText = rankText;
        this.TicketText = ticketText;
        // Pass an empty string, never null, for an entry with no appointment. HasAppointment reads
        // AppointmentText.Length, so an empty string yields false and a null would throw on that
        // read.
        this.AppointmentText = appointmentText;
        // The waiting-time properties are not set here. Until the queue clock first writes them,
        // the text and tooltip stay empty and the severity keeps its enum default.
        this.ClosedAtText = closedAtText;
    }

    /// <summary>
    /// Gets the waiting entry identifier.
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// Gets the patient identifier.
    /// </summary>
    public int PatientId { get; }

    /// <summary>
    /// Gets the pre-formatted patient name.
    /// </summary>
    public string PatientFullName { get; }

    /// <summary>
    /// Gets the patient phone (a read decoration).
    /// </summary>
    public string PatientPhone { get; }

    /// <summary>
    /// Gets the arrival instant, on the clinic timezone.
    /// </summary>
    public DateTime ArrivalAt { get; }

    /// <summary>
    /// Gets the pre-formatted arrival time (HH:mm).
    /// </summary>
    public string ArrivalText { get; }

    /// <summary>
    /// Gets the status.
    /// </summary>
    public WaitingStatus Status { get; }

    /// <summary>
    /// Gets the pre-formatted status label.
    /// </summary>
    public string StatusText { get; }

    /// <summary>
    /// Gets a value indicating whether the entry is an emergency.
    /// </summary>
    public bool IsEmergency { get; }

    /// <summary>
    /// Gets the pre-formatted rank badge text; empty for terminal entries.
    /// </summary>
    public string RankText { get; }

    /// <summary>
    /// Gets the pre-formatted ticket label; empty for terminal entries.
    /// </summary>
    public string TicketText { get; }

    /// <summary>
    /// Gets the pre-formatted appointment link text; empty when the entry is not appointment-linked.
    /// </summary>
    public string AppointmentText { get; }

    /// <summary>
    /// Gets the pre-formatted closed time; empty for non-terminal entries.
    /// </summary>
    public string ClosedAtText { get; }

    /// <summary>
    /// Gets a value indicating whether the entry is linked to an appointment.
    /// </summary>
    public bool HasAppointment => this.AppointmentText.Length > 0;

    /// <summary>
    /// Gets a value indicating whether the patient has been called.
    /// </summary>
    public bool IsCalled => this.Status == WaitingStatus.Called;

    /// <summary>
    /// Gets or sets the pre-formatted waiting time; refreshed by the queue clock.
    /// </summary>
    [ObservableProperty]
    public partial string WaitingTimeText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the wait threshold tier; drives the badge tint and sort priority.
    /// </summary>
    [ObservableProperty]
    public partial WaitingTimeSeverity WaitingTimeSeverity { get; set; }

    /// <summary>
    /// Gets or sets the full word-form wait description for automation.
    /// </summary>
    [ObservableProperty]
    public partial string WaitingTimeToolTip { get; set; } = string.Empty;
}
