using System;
using System.Collections.Generic;
using System.Linq;

namespace SelvoMex.App.Controls.Agenda;

/// <summary>Celda medida de un evento listo para colocar en el lienzo.</summary>
/// <param name="Column">Índice de la columna (recurso) que ocupa.</param>
/// <param name="Start">Inicio del evento dentro del día.</param>
/// <param name="End">Fin del evento dentro del día.</param>
/// <param name="Lane">Carril dentro de la columna (0 = primer carril).</param>
/// <param name="LaneCount">Carriles totales del cluster de este evento (≥ 1).</param>
internal readonly record struct AgendaCell(int Column, TimeSpan Start, TimeSpan End, int Lane, int LaneCount);

/// <summary>Funciones puras de maquetación de la cuadrícula: tiempo↔píxel y disposición de solapes. Sin estado ni WPF.</summary>
internal static class AgendaLayout
{
    /// <summary>Anchura fija de la columna de horas a la izquierda (DIPs).</summary>
    internal const double GutterWidth = 56;

    /// <summary>Altura por defecto de la franja de cabecera con los nombres de columna (DIPs).</summary>
    internal const double DefaultHeaderHeight = 40;

    /// <summary>Altura por defecto del slot de tiempo (DIPs).</summary>
    internal const double DefaultSlotHeight = 28;

    /// <summary>Anchura por defecto de una columna cuando la anchura recibida no es válida (DIPs).</summary>
    internal const double DefaultColumnWidth = 220;

    /// <summary>Margen interior de cada columna por ambos lados (DIPs).</summary>
    internal const double ColumnPadding = 2;

    /// <summary>Separación entre carriles solapados (DIPs).</summary>
    internal const double LaneGap = 2;

    /// <summary>Alto de la zona de arrastre para redimensionar, junto al borde inferior del bloque (DIPs).</summary>
    internal const double ResizeGripHeight = 6;

    /// <summary>Alto mínimo de un bloque para que la etiqueta no se corte (DIPs).</summary>
    internal const double MinBlockHeight = 20;

    /// <summary>Hora de inicio por defecto del rango visible de la cuadrícula.</summary>
    internal const int DefaultStartHour = 8;

    /// <summary>Hora de fin por defecto del rango visible de la cuadrícula.</summary>
    internal const int DefaultEndHour = 18;

    /// <summary>Minutos por slot por defecto.</summary>
    internal const int DefaultSlotMinutes = 15;

    private const int MinSlotMinutes = 5;
    private const int MaxSlotMinutes = 120;
    private const int HoursPerDay = 24;

    /// <summary>Construye una instantánea de las magnitudes de maquetación a partir de las propiedades de la cuadrícula,
    /// acotadas a un día válido (comienzo 00:00-23:00, fin comienzo+1h-24:00, slot 5-120 min). <paramref name="columnCount"/>
    /// se acota a ≥ 1 para que siempre exista al menos una columna.</summary>
    internal static AgendaMetrics CreateMetrics(int startHour, int endHour, int slotMinutes, double slotHeight,
        double headerHeight, double columnWidth, int columnCount)
    {
        // Capping the start at 23 leaves room for at least one visible hour before the 24:00
        // limit.
        int start = Math.Clamp(startHour, 0, 23);
        // The end is forced past the start, so startHour 23 with endHour 5 yields 23:00–24:00,
        // never an empty or reversed range.
        int end = Math.Clamp(endHour, start + 1, HoursPerDay);
        int slot = Math.Clamp(slotMinutes, MinSlotMinutes, MaxSlotMinutes);
        double height = double.IsFinite(slotHeight) && slotHeight > 0 ? slotHeight : DefaultSlotHeight;
        // An invalid header height gives 0, not DefaultHeaderHeight, so the header strip
        // disappears.
        double header = double.IsFinite(headerHeight) && headerHeight > 0 ? headerHeight : 0;
        double width = double.IsFinite(columnWidth) && columnWidth > 0 ? columnWidth : DefaultColumnWidth;
        // A column count of zero or less becomes 1.
        return new AgendaMetrics(TimeSpan.FromHours(start), TimeSpan.FromHours(end), slot, height, header, width, Math.Max(1, columnCount));
    }

    /// <summary>Indica si un instante es una hora exacta (minuto y segundo en 0); se usa para las marcas de hora de la
    /// columna de horas.</summary>
    internal static bool IsHourMark(TimeSpan time) => time.Minutes == 0 && time.Seconds == 0;

    /// <summary>Asigna carriles a los solapes de cada columna. Los eventos que se solapan comparten el mismo cluster y
    /// se reparten en carriles; los eventos sin solape ocupan el carril 0 a ancho completo. <paramref name="cells"/>
    /// mantiene su orden original: cada celda actualiza su carril in-place.</summary>
    internal static void AssignLanes(AgendaCell?[] cells, int columnCount)
    {
        var order = new List<int>();
        var laneEnds = new List<TimeSpan>();
        for (int column = 0; column < columnCount; column++)
        {
            // Cells whose Column lies outside 0..columnCount-1 are never visited and keep their
            // incoming Lane and LaneCount.
            CollectColumn(cells, column, order);
            if (order.Count == 0)
            {
                continue;
            }

            laneEnds.Clear();
            int clusterStart = 0;
            // MinValue lets the first cell's End always become the cluster end.
            TimeSpan clusterEnd = TimeSpan.MinValue;
            for (int position = 0; position < order.Count; position++)
            {
                // order only holds indices of non-null cells.
                AgendaCell cell = cells[order[position]]!.Value;
                // Cells are sorted by start, so one starting at or after the furthest end seen
                // cannot overlap any earlier cell and opens a new cluster. Example: 9:00–10:00,
                // 9:30–10:30, 10:00–11:00 get lanes 0, 1, 0, all with LaneCount 2.
                if (laneEnds.Count > 0 && cell.Start >= clusterEnd)
                {
                    // The cluster must be closed before laneEnds is cleared, because its lane
                    // count is read from laneEnds.Count.
                    CloseCluster(cells, order, clusterStart, position, laneEnds.Count);
                    laneEnds.Clear();
                    clusterStart = position;
                    clusterEnd = TimeSpan.MinValue;
                }

                int lane = TakeLane(laneEnds, cell.Start, cell.End);
                // cell is a copy, so the updated value has to be written back into the array.
                cells[order[position]] = cell with { Lane = lane };
                if (cell.End > clusterEnd)
                {
                    clusterEnd = cell.End;
                }
            }

            // The last cluster of the column is never closed inside the loop.
            CloseCluster(cells, order, clusterStart, order.Count, laneEnds.Count);
        }
    }

    /// <summary>Recoge los índices de las celdas de una columna y las ordena por inicio (y fin a igualdad).</summary>
    private static void CollectColumn(AgendaCell?[] cells, int column, List<int> order)
    {
        order.Clear();
        for (int index = 0; index < cells.Length; index++)
        {
            if (cells[index] is { } cell && cell.Column == column)
            {
                order.Add(index);
            }
        }

        // List.Sort is not stable, so cells with equal start and end have no defined relative
        // order.
        order.Sort((left, right) =>
        {
            int byStart = cells[left]!.Value.Start.CompareTo(cells[right]!.Value.Start);
            return byStart != 0 ? byStart : cells[left]!.Value.End.CompareTo(cells[right]!.Value.End);
        });
    }

    /// <summary>Reserva el primer carril libre o abre uno nuevo.</summary>
    private static int TakeLane(List<TimeSpan> laneEnds, TimeSpan start, TimeSpan end)
    {
        for (int lane = 0; lane < laneEnds.Count; lane++)
        {
            // Using <= lets an event that starts exactly when another ends reuse that lane.
            if (laneEnds[lane] <= start)
            {
                laneEnds[lane] = end;
                return lane;
            }
        }

        laneEnds.Add(end);
        return laneEnds.Count - 1;
    }

    /// <summary>Asigna a todas las celdas de un cluster la cantidad total de carriles del mismo.</summary>
    private static void CloseCluster(AgendaCell?[] cells, List<int> order, int from, int to, int laneCount)
    {
        for (int position = from; position < to; position++)
        {
            cells[order[position]] = cells[order[position]]!.Value with { LaneCount = Math.Max(1, laneCount) };
        }
    }
}
