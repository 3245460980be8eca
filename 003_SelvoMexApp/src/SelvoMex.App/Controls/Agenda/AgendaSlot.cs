/*
 * Identifies an agenda cell by column key and slot start time.
 */
namespace SelvoMex.App.Controls.Agenda;

public readonly record struct AgendaSlot(object? ColumnKey, TimeSpan StartTime);
