/*
 * Turning RecomputeAutoWidths on hooks three grid events: container generation status, size and
 * visibility. Each handler drops repeats before queuing a Recompute at Loaded dispatcher priority.
 * The delegates live in a Hooks record stored on the grid, so switching the property off or
 * setting it again detaches exactly the handlers that were attached. LastRowCount and LastWidth,
 * also stored per grid, remember what last triggered a recompute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SelvoMex.App.Behaviors;

// Re-estimates auto column widths once a DataGrid is live (WPF grids size auto columns before the
// viewport width is real or the page content is rendered).
public static class DataGridBehaviors
{
    public static readonly DependencyProperty RecomputeAutoWidthsProperty =
        DependencyProperty.RegisterAttached(
            "RecomputeAutoWidths",
            typeof(bool),
            typeof(DataGridBehaviors),
            new PropertyMetadata(false, OnRecomputeAutoWidthsChanged));

    /// <summary>
    /// The lambdas capture the grid, so a new set is built each time the property is enabled, and
    /// keeping these instances is the only way to unsubscribe them later.
    /// </summary>
    private static readonly DependencyProperty HooksProperty =
        DependencyProperty.RegisterAttached(
            "Hooks",
            typeof(Hooks),
            typeof(DataGridBehaviors),
            new PropertyMetadata(null));

    /// <summary>
    /// -1 means no count has been seen yet, so the first ContainersGenerated status schedules a
    /// recompute whatever the row count is, including 0.
    /// </summary>
    private static readonly DependencyProperty LastRowCountProperty =
        DependencyProperty.RegisterAttached(
            "LastRowCount",
            typeof(int),
            typeof(DataGridBehaviors),
            new PropertyMetadata(-1));

    private static readonly DependencyProperty LastWidthProperty =
        DependencyProperty.RegisterAttached(
            "LastWidth",
            typeof(double),
            typeof(DataGridBehaviors),
            new PropertyMetadata(double.NaN));

    // Width changes smaller than this do not trigger a relayout.
    private const double WidthChangeThreshold = 1.0;
    private static readonly Size InfiniteSize = new(double.PositiveInfinity, double.PositiveInfinity);

    public static bool GetRecomputeAutoWidths(DataGrid grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        return (bool)grid.GetValue(RecomputeAutoWidthsProperty);
    }

    public static void SetRecomputeAutoWidths(DataGrid grid, bool value)
    {
        ArgumentNullException.ThrowIfNull(grid);
        grid.SetValue(RecomputeAutoWidthsProperty, value);
    }

    private static void OnRecomputeAutoWidthsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
            return;

        if (grid.GetValue(HooksProperty) is Hooks old)
        {
            grid.ItemContainerGenerator.StatusChanged -= old.Status;
            grid.SizeChanged -= old.Size;
            grid.IsVisibleChanged -= old.Visible;
            grid.SetValue(HooksProperty, null);
        }

        if (e.NewValue is not true)
            return;

        var hooks = new Hooks(
            (_, _) =>
            {
                if (grid.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                    return;

                var rows = grid.Items.Count;
                // Only a changed item count schedules work; a status event showing 12 items after
                // an earlier 12 is ignored.
                if (rows == (int)grid.GetValue(LastRowCountProperty))
                    return;

                grid.SetValue(LastRowCountProperty, rows);
                Schedule(grid);
            },
            (_, args) =>
            {
                if (!args.WidthChanged)
                    return;

                var last = (double)grid.GetValue(LastWidthProperty);
                // Example: a last width of 800 and a new width of 800.4 differ by 0.4, which is
                // below 1.0, so nothing happens; a new width of 802 passes and becomes LastWidth.
                if (!double.IsNaN(last) && Math.Abs(last - args.NewSize.Width) < WidthChangeThreshold)
                    return;

                grid.SetValue(LastWidthProperty, args.NewSize.Width);
                Schedule(grid);
            },
            (_, args) =>
            {
                // Becoming visible always schedules a recompute, because Recompute returns early
                // for hidden grids and any request made while hidden did nothing.
                if (args.NewValue is true)
                    Schedule(grid);
            });

        grid.SetValue(HooksProperty, hooks);
        grid.ItemContainerGenerator.StatusChanged += hooks.Status;
        grid.SizeChanged += hooks.Size;
        grid.IsVisibleChanged += hooks.Visible;
    }

    private static void Schedule(DataGrid grid)
    {
        // Loaded priority runs after layout and render work queued at higher priority, so
        // ActualWidth and the generated cells are current when Recompute reads them.
        grid.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            () => Recompute(grid));
    }

    // Assigning a pinned Auto column back to Auto re-estimates it against the current rows and viewport.
    private static void Recompute(DataGrid grid)
    {
        if (!grid.IsVisible || grid.ActualWidth <= 0d)
            return;

        foreach (var column in grid.Columns)
        {
            if (column.Width.IsAuto)
            {
                // Without this pixel step, assigning Auto to a column that is already Auto would
                // not change the value, and nothing would be re-measured.
                column.Width = new DataGridLength(column.ActualWidth, DataGridLengthUnitType.Pixel);
                column.Width = DataGridLength.Auto;
                RaiseFloorToContent(grid, column);
            }
        }
    }

    // Sets the column's minimum width to its measured content width, capped at half the grid
    // width so one long field cannot claim the whole grid.
    private static void RaiseFloorToContent(DataGrid grid, DataGridColumn column)
    {
        var content = 0d;
        foreach (var item in grid.Items)
        {
            // GetCellContent returns null for rows whose cells have not been generated, so only
            // realized rows count toward the floor.
            if (column.GetCellContent(item) is not { } element)
                continue;

            // Measuring against infinite space gives the content's natural width, not limited by
            // the current column width.
            element.Measure(InfiniteSize);
            var cell = element.Parent as DataGridCell;
            var padding = cell?.Padding ?? default;
            content = Math.Max(content, element.DesiredSize.Width + padding.Left + padding.Right);
        }

        if (content <= 0d)
            return;

        // Example: with a grid 600 wide and a widest cell of 420, the cap is 300 and MinWidth
        // becomes 300; with a widest cell of 120, MinWidth becomes 120. MinWidth is rewritten only
        // when it moves by more than 1 pixel.
        var cap = grid.ActualWidth / 2d;
        var floor = Math.Min(content, cap);
        if (Math.Abs(floor - column.MinWidth) > WidthChangeThreshold)
            column.MinWidth = floor;
    }

    private sealed record Hooks(
        EventHandler Status,
        SizeChangedEventHandler Size,
        DependencyPropertyChangedEventHandler Visible);
}
