/*
 * Pairs a moved item with its target column key and new start time.
 */
namespace SelvoMex.App.Controls.Agenda;

public sealed record AgendaMoveRequest(object? Item, object? ColumnKey, TimeSpan StartTime);
