/*
 * Pairs an optional practitioner id with a display label and colour code.
 */
namespace SelvoMex.App.ViewModels.Appointments;

public sealed record PractitionerOption(int? Id, string LabelText, string ColorHex);
