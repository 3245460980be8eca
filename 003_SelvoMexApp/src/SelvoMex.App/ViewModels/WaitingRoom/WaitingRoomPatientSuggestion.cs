/*
 * Immutable record holding a patient's id and name, plus optional phone and barcode.
 */
namespace SelvoMex.App.ViewModels.WaitingRoom;

public sealed record WaitingRoomPatientSuggestion(
    int Id,
    string FullName,
    string? Phone,
    string? Barcode);
