/*
 * Pairs an optional appointment status with its display label for selection lists.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Appointments;

public sealed record AppointmentStatusOption(AppointmentStatus? Value, string LabelText);
