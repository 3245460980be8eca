namespace SelvoMex.App.Services.Navigation;

/// <summary>Demande d'ouverture de l'editeur d'ordonnance (nouvelle ordonnance ou ordonnance existante).</summary>
public sealed record PrescriptionEditorRequest(int? PatientId, int? PrescriptionId = null, int? ConsultationId = null);
