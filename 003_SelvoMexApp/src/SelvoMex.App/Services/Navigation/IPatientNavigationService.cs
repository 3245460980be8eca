namespace SelvoMex.App.Services.Navigation;

/// <summary>Lets other menus request the Patients menu to open a patient card or the search list (no direct coupling between view models).</summary>
public interface IPatientNavigationService
{
    /// <summary>The patient currently open in the card editor; <see langword="null"/> when the search list, the "open file" dialog or the add-patient flow is shown.</summary>
    int? CurrentPatientId { get; }

    /// <summary>True while the open card is in edit mode; <see langword="false"/> while it is display-only (default).</summary>
    bool IsEditing { get; }

    /// <summary>Opens one patient's editable card, replacing the search list.</summary>
    void ShowPatient(int patientId);

    /// <summary>Opens one patient's card for a dentist calling them in of the waiting room, with the calling row's identity for the consultation proposal; the patient is already known, so the search stage is skipped.</summary>
    void ShowPatientForConsultation(int patientId, int waitingQueueEntryId);

    /// <summary>One-shot identity for the consultation prefill: returns <see langword="null"/> after the single checkout request, so re-entering the menu opens the plain list and never re-prefills.</summary>
    int? ConsumePendingWaitingQueueEntry();

    /// <summary>Returns to the guarded search list.</summary>
    void ShowList();

    /// <summary>Toggles the card between display-only and edit modes; driven by the pencil button and the cancel/commit buttons (discard RB-07-01 / commit RB-07-05).</summary>
    void BeginEdit();

    /// <summary>Ends edit mode; driven by the view model's declined-discard guard after confirming the practitioner wants to keep editing.</summary>
    void EndEdit();
}
