namespace SelvoMex.App.Services.Navigation;

/// <summary>
/// Lets another menu (Patients: add prescription, create prescription) request the Prescriptions
/// menu to open a patient's prescription or a new one for that patient. Standard input request —
/// the same one-shot pending-request shape as Settings' empty-barème redirection, so no direct
/// coupling between view models and re-entering the menu lands on the plain list.
/// </summary>
public interface IPrescriptionNavigationService
{
    /// <summary>The one pending request; <see langword="null"/> once consumed (or never set) — re-entering the menu opens the plain list, never the editor again.</summary>
    PrescriptionEditorRequest? PendingRequest { get; }

    /// <summary>Request to open a new (blank) prescription for one patient; optionally prefilled from their last prescription (§9.6 — caller-given explicitly, never inferred from the patient view model coupling).</summary>
    void ShowNewPrescription(int patientId, int? consultationId = null);

    /// <summary>Request to open one prescription's (non-closed) editor.</summary>
    void ShowPrescription(int prescriptionId);

    /// <summary>Request to open the prescription browser list.</summary>
    void ShowList();
}
