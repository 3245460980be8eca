/*
 * Pairs an item with its requested new end time.
 */
namespace SelvoMex.App.Controls.Agenda;

public sealed record AgendaResizeRequest(object? Item, TimeSpan EndTime);
