namespace SelvoMex.App.ViewModels.WorkOrders;

using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.WorkOrders;
using SelvoMex.Domain.Enums;

/// <summary>
/// One row of the work orders list DataGrid.
/// </summary>
/// <remarks>
/// Immutable projection of a <see cref="WorkOrderRowDto"/>: the raw values drive the queue logic
/// (celebration, editing) and the pre-formatted texts feed the AutomationProperties.Name and the
/// tooltips. Pre-formatting once per row keeps the strings computed against the current culture and
/// avoids re-running the formatting on every screen reader query.
/// </remarks>
public sealed class WorkOrderRow
{
    /// <summary>
    /// Private so that From is the only way in. Its null checks are the only guard for the
    /// dereferences of both arguments below.
    /// </summary>
    private WorkOrderRow(LocalizationService localization, WorkOrderRowDto dto)
    {
        Id = dto.Id;
        PatientId = dto.PatientId;
        LaboratoryId = dto.LaboratoryId;
        Status = dto.Status;
        PromisedDate = dto.PromisedDate;
        CostCts = dto.CostCts;
        DaysOverdue = dto.DaysOverdue;
        IsOverdue = dto.IsOverdue;
        IsSettled = dto.IsSettled;

        Number = dto.Number;
        PatientName = dto.PatientName;
        LaboratoryName = dto.LaboratoryName;
        WorkType = dto.WorkType;

        // These texts are formatted once, against the localization state at construction. A later
        // culture change shows only after the rows are projected again.
        TeethText = WorkOrderText.FormatTeeth(localization, dto.TeethFdi);
        // This uses the invariant dd/MM/yyyy overload, not the localized one. Day 5 of month 3
        // renders as "05/03/" plus the four-digit year, whatever the current culture is.
        PromisedDateText = WorkOrderText.FormatDate(dto.PromisedDate);
        CostText = WorkOrderText.FormatAmountDa(localization, dto.CostCts);
        StatusText = WorkOrderText.FormatStatus(localization, dto.Status);
        // The overdue badge is formatted only when IsOverdue is true. A non-overdue row, with
        // DaysOverdue at zero, gets an empty string and no "0 days" badge.
        OverdueText = dto.IsOverdue
            ? WorkOrderText.FormatOverdue(localization, dto.DaysOverdue)
            : string.Empty;
    }

    /// <summary>
    /// Work order identifier - the celebration queue keys on it.
    /// </summary>
    public int Id { get; }

    /// <summary>
    /// Owning patient identifier, used by the edit dialog to re-fetch the header.
    /// </summary>
    public int PatientId { get; }

    /// <summary>
    /// Assigned laboratory identifier.
    /// </summary>
    public int LaboratoryId { get; }

    /// <summary>
    /// Lifecycle status, drives the chip colour and the celebration trigger.
    /// </summary>
    public WorkOrderStatus Status { get; }

    /// <summary>
    /// Promised delivery date.
    /// </summary>
    public DateOnly PromisedDate { get; }

    /// <summary>
    /// Work cost in santimes.
    /// </summary>
    public long CostCts { get; }

    /// <summary>
    /// Whole days past the promised date; zero when not overdue.
    /// </summary>
    public int DaysOverdue { get; }

    /// <summary>
    /// True when the order is promised, in the past and not yet delivered.
    /// </summary>
    public bool IsOverdue { get; }

    /// <summary>
    /// True when the work is billed AND fully paid.
    /// </summary>
    public bool IsSettled { get; }

    /// <summary>
    /// P-prefixed order number.
    /// </summary>
    public string Number { get; }

    /// <summary>
    /// Owning patient name.
    /// </summary>
    public string PatientName { get; }

    /// <summary>
    /// Assigned laboratory name.
    /// </summary>
    public string LaboratoryName { get; }

    /// <summary>
    /// Type of work done.
    /// </summary>
    public string WorkType { get; }

    /// <summary>
    /// Pre-formatted FDI notation teeth, or the localized no-value placeholder.
    /// </summary>
    public string TeethText { get; }

    /// <summary>
    /// Pre-formatted promised date, or the localized no-value placeholder.
    /// </summary>
    public string PromisedDateText { get; }

    /// <summary>
    /// Pre-formatted work cost with the culture's currency symbol.
    /// </summary>
    public string CostText { get; }

    /// <summary>
    /// Pre-formatted status label.
    /// </summary>
    public string StatusText { get; }

    /// <summary>
    /// Pre-formatted overdue badge text; empty when the order is not overdue.
    /// </summary>
    public string OverdueText { get; }

    /// <summary>
    /// Projects a row DTO, pre-formatting the display texts.
    /// </summary>
    /// <param name="localization">The localization service used to format and resolve labels.</param>
    /// <param name="dto">The row DTO to project.</param>
    public static WorkOrderRow From(LocalizationService localization, WorkOrderRowDto dto)
    {
        // These checks run before the private constructor, which dereferences both arguments
        // without checking them.
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new WorkOrderRow(localization, dto);
    }
}
