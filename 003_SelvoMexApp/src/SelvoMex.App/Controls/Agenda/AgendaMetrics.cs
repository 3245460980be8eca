/*
 * Converts between agenda times and columns and their layout positions, using the day range, slot
 * size and sizes; Y values include the header and X values a fixed 56-unit strip left of the
 * columns.
 */
using System.Windows;

namespace SelvoMex.App.Controls.Agenda;

internal readonly record struct AgendaMetrics(
    TimeSpan DayStart,
    TimeSpan DayEnd,
    int SlotMinutes,
    double SlotHeight,
    double HeaderHeight,
    double ColumnWidth,
    int ColumnCount)
{
    internal double MinuteHeight => SlotHeight / SlotMinutes;
    internal double TotalMinutes => (DayEnd - DayStart).TotalMinutes;
    internal int SlotCount => (int)Math.Round(TotalMinutes / SlotMinutes);
    internal double GridHeight => TotalMinutes * MinuteHeight;
    internal double TotalHeight => HeaderHeight + GridHeight;
    internal double TotalWidth => 56d + ColumnCount * ColumnWidth;
    internal double GridTop => HeaderHeight;

    internal double YFromTime(TimeSpan time)
        => HeaderHeight + (time - DayStart).TotalMinutes * MinuteHeight;

    /// <summary>
    /// Inverse of YFromTime with no clamping, so a point above the grid gives a time before
    /// DayStart.
    /// </summary>
    internal TimeSpan TimeFromY(double y)
        => DayStart + TimeSpan.FromMinutes((y - HeaderHeight) / MinuteHeight);

    internal double XFromColumn(int index)
        => 56d + index * ColumnWidth;

    /// <summary>
    /// Points left of the first column or past the last clamp to the nearest valid index.
    /// </summary>
    internal int ColumnFromX(double x)
        => Math.Clamp(
            (int)Math.Floor((x - 56d) / ColumnWidth),
            0, ColumnCount - 1);

    internal TimeSpan Clamp(TimeSpan time)
        => time < DayStart ? DayStart : (time > DayEnd ? DayEnd : time);

    internal TimeSpan Snap(TimeSpan time) => SnapCore(time, Math.Round);
    internal TimeSpan SnapDown(TimeSpan time) => SnapCore(time, Math.Floor);

    /// <summary>
    /// With DayStart 8:00 and 15-minute slots, 8:38 is 2.53 slots, so Snap gives 8:45 and SnapDown
    /// 8:30, then Clamp keeps the result inside the day range.
    /// </summary>
    private TimeSpan SnapCore(TimeSpan time, Func<double, double> round)
    {
        var slots = round((time - DayStart).TotalMinutes / SlotMinutes);
        return Clamp(DayStart + TimeSpan.FromMinutes(slots * SlotMinutes));
    }
}
