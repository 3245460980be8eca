/*
 * Immutable record of a patient's id, name, phone and barcode, compared by value.
 */
namespace SelvoMex.App.ViewModels.WorkOrders;

public sealed record WorkOrderPatientSuggestion(
    int Id,
    string FullName,
    string Phone,
    string Barcode);
