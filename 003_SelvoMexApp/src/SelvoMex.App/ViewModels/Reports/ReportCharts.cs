using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>
/// Builds the LiveCharts 2 series for the analytics tabs from plain values; this
/// only maps numbers onto the chart visuals.
/// </summary>
internal static class ReportCharts
{
    /// <summary>
    /// The fixed palette the series colors cycle through.
    /// </summary>
    internal static readonly string[] Palette =
    [
        "#1E88E5", "#43A047", "#FB8C00", "#8E24AA",
        "#00ACC1", "#E53935", "#5E35B1", "#7CB342",
        "#F4511E", "#00897B", "#78909C"
    ];

    /// <summary>
    /// Returns one palette color by index, cycling.
    /// </summary>
    /// <param name="index">The series index.</param>
    /// <returns>The hex color.</returns>
    internal static string ColorAt(int index)
    {
        // Index must be non-negative, since a negative remainder would fall outside the array.
        // With 11 colors, index 13 maps to entry 2.
        return Palette[index % Palette.Length];
    }

    /// <summary>
    /// Builds one slice of a doughnut chart.
    /// </summary>
    /// <param name="value">The slice value.</param>
    /// <param name="name">The slice caption.</param>
    /// <param name="colorHex">The slice color.</param>
    /// <returns>The series.</returns>
    internal static ISeries Slice(long value, string name, string colorHex)
    {
        // Each slice is its own series holding one value; a doughnut needs one call per slice.
        // InnerRadius 50 hollows the center.
        return new PieSeries<long>
        {
            Values = [value],
            Name = name,
            Fill = new SolidColorPaint(SKColor.Parse(colorHex)),
            InnerRadius = 50
        };
    }

    /// <summary>
    /// Builds one bar series.
    /// </summary>
    /// <param name="values">The column values, in axis order.</param>
    /// <param name="name">The legend caption.</param>
    /// <param name="colorHex">The series color.</param>
    /// <returns>The series.</returns>
    internal static ISeries Columns(
        IReadOnlyList<double> values,
        string name,
        string colorHex)
    {
        // MaxBarWidth caps the bar width when there are only a few columns.
        return new ColumnSeries<double>
        {
            Values = values,
            Name = name,
            Fill = new SolidColorPaint(SKColor.Parse(colorHex)),
            MaxBarWidth = 48
        };
    }

    /// <summary>
    /// Builds one line series.
    /// </summary>
    /// <param name="values">The point values, in axis order.</param>
    /// <param name="name">The legend caption.</param>
    /// <param name="colorHex">The series color.</param>
    /// <returns>The series.</returns>
    internal static ISeries Line(
        IReadOnlyList<double> values,
        string name,
        string colorHex)
    {
        // Fill is null so only the stroke and point markers are drawn, with no shaded area under
        // the line.
        return new LineSeries<double>
        {
            Values = values,
            Name = name,
            Stroke = new SolidColorPaint(SKColor.Parse(colorHex))
            {
                StrokeThickness = 2
            },
            Fill = null,
            GeometrySize = 6
        };
    }

    /// <summary>
    /// Builds the shared value axis with light separators.
    /// </summary>
    /// <returns>The axis.</returns>
    internal static Axis ValueAxis()
    {
        // MinStep of 1 stops the axis from stepping by fractions, so small counts never get ticks
        // like 0.5.
        return new Axis
        {
            SeparatorsPaint = new SolidColorPaint(new SKColor(226, 232, 240))
            {
                StrokeThickness = 1
            },
            TicksPaint = null,
            TextSize = 11,
            MinStep = 1
        };
    }

    /// <summary>
    /// Builds the shared category axis with the given labels.
    /// </summary>
    /// <param name="labels">The axis labels.</param>
    /// <returns>The axis.</returns>
    internal static Axis LabelAxis(IReadOnlyList<string> labels)
    {
        // Labels match column or point values by position, so they must follow the same axis order
        // as the values.
        return new Axis
        {
            Labels = [.. labels],
            SeparatorsPaint = null,
            TicksPaint = null
        };
    }
}
