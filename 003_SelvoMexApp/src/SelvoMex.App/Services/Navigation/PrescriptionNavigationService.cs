/*
 * Stores the editor parameters in PendingRequest and sends a PrescriptionNavigationMessage whose
 * flag tells the shell to show the editor (true) or the list (false). Each method sets the request
 * before sending the message, so a receiver can read it as soon as the message arrives. Reading
 * does not clear it. Only ShowList or the next request replaces it.
 */
using CommunityToolkit.Mvvm.Messaging;
using SelvoMex.App.Messages;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.Services.Navigation;

/// <summary>Publie la navigation editeur d'ordonnance ; le shell (<c>MainViewModel</c>) reagit au message.</summary>
public sealed partial class PrescriptionNavigationService(
    IMessenger messenger,
    ILogger<PrescriptionNavigationService> logger) : IPrescriptionNavigationService
{
    /// <inheritdoc />
    public PrescriptionEditorRequest? PendingRequest { get; private set; }

    /// <inheritdoc />
    public void ShowNewPrescription(int patientId, int? consultationId = null)
    {
        // A new prescription carries the patient and an optional consultation, and PrescriptionId
        // stays null.
        PendingRequest = new PrescriptionEditorRequest(PatientId: patientId, ConsultationId: consultationId);
        LogNavigatingToEditor(patientId);
        messenger.Send(new PrescriptionNavigationMessage(true));
    }

    /// <inheritdoc />
    public void ShowPrescription(int prescriptionId)
    {
        // An existing prescription is identified by its id alone, and PatientId is explicitly null
        // here.
        PendingRequest = new PrescriptionEditorRequest(PatientId: null, PrescriptionId: prescriptionId);
        LogNavigatingToPrescription(prescriptionId);
        messenger.Send(new PrescriptionNavigationMessage(true));
    }

    /// <inheritdoc />
    public void ShowList()
    {
        // The request is cleared before the message, so a receiver showing the list finds no
        // leftover editor parameters.
        PendingRequest = null;
        messenger.Send(new PrescriptionNavigationMessage(false));
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Navigation vers l'editeur d'ordonnance du dossier {PatientId}")]
    private partial void LogNavigatingToEditor(int patientId);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Navigation vers l'ordonnance {PrescriptionId}")]
    private partial void LogNavigatingToPrescription(int prescriptionId);
}
