/*
 * Records which patient file is open and sends a PatientNavigationMessage so the shell can switch
 * views. A waiting-queue entry can be stored with the patient id, and the opened file reads it
 * once. An edit counter supports nested BeginEdit/EndEdit pairs, and IsEditing is true while any
 * pair is still open.
 */
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Navigation;

/// <summary>Publie la navigation dossier patient ; le shell (<c>MainViewModel</c>) reagit au message.</summary>
public sealed partial class PatientNavigationService(IMessenger messenger, ILogger<PatientNavigationService> logger)
    : IPatientNavigationService
{
    /// <summary>
    /// Counts nested BeginEdit calls. EndEdit stops at zero, so Begin, End, End leaves 0 rather
    /// than -1.
    /// </summary>
    private int _editDepth;

    // Visite en attente, consommee a l'ouverture de la fiche.
    private int? _pendingWaitingQueueEntryId;

    /// <inheritdoc />
    public int? CurrentPatientId { get; private set; }

    /// <inheritdoc />
    public bool IsEditing => _editDepth > 0;

    /// <inheritdoc />
    public void ShowPatient(int patientId)
    {
        CurrentPatientId = patientId;
        LogNavigatingToFile(patientId);
        messenger.Send(new PatientNavigationMessage(patientId));
    }

    /// <inheritdoc />
    public void ShowPatientForConsultation(int patientId, int waitingQueueEntryId)
    {
        // This is set before ShowPatient sends the message, so a receiver that reacts
        // synchronously already finds the entry.
        _pendingWaitingQueueEntryId = waitingQueueEntryId;
        ShowPatient(patientId);
    }

    /// <inheritdoc />
    public int? ConsumePendingWaitingQueueEntry()
    {
        // Reading clears the entry, so a second call returns null and only one opening of the file
        // uses it.
        var pending = _pendingWaitingQueueEntryId;
        _pendingWaitingQueueEntryId = null;
        return pending;
    }

    /// <inheritdoc />
    public void ShowList()
    {
        // Returning to the list drops both the current patient and any unconsumed queue entry.
        CurrentPatientId = null;
        _pendingWaitingQueueEntryId = null;
        messenger.Send(new PatientNavigationMessage(null));
    }

    /// <inheritdoc />
    public void BeginEdit() => _editDepth++;

    /// <inheritdoc />
    public void EndEdit() => _editDepth = Math.Max(0, _editDepth - 1);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Navigation vers la fiche du patient {PatientId}")]
    private partial void LogNavigatingToFile(int patientId);
}
