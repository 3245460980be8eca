/*
 * Stores a lab work order number and sends a WorkOrderNavigationMessage so the shell can switch
 * views. The receiving view then takes the number once through ConsumePendingNumber, which clears
 * it.
 */
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Navigation;

/// <summary>Publie la navigation bon de laboratoire ; le shell (<c>MainViewModel</c>) reagit au message.</summary>
public sealed partial class WorkOrderNavigationService(IMessenger messenger,
    ILogger<WorkOrderNavigationService> logger) : IWorkOrderNavigationService
{
    /// <inheritdoc />
    public string? PendingNumber { get; private set; }

    /// <inheritdoc />
    public void ShowWorkOrder(string number)
    {
        // Null, empty or whitespace-only numbers throw before any state changes, so PendingNumber
        // never holds a blank value.
        ArgumentException.ThrowIfNullOrWhiteSpace(number);
        PendingNumber = number;
        LogNavigatingToWorkOrder(number);
        messenger.Send(new WorkOrderNavigationMessage());
    }

    /// <inheritdoc />
    public string? ConsumePendingNumber()
    {
        // Reading clears the number, so a second call returns null.
        var pending = PendingNumber;
        PendingNumber = null;
        return pending;
    }

    [LoggerMessage(EventId = 4910, Level = LogLevel.Debug,
        Message = "Navigation vers le bon de laboratoire {Number} depuis le journal des dépenses")]
    private partial void LogNavigatingToWorkOrder(string number);
}
