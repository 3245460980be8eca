using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using SelvoMex.App.ViewModels.Common;

namespace SelvoMex.App.Behaviors;

/// <summary>
/// Enables pointer-driven row reordering on a <see cref="DataGrid"/> without the editing
/// controller ever seeing a drag. The pointer is grabbed on a dedicated handle (the chrome
/// column set via <see cref="IsReorderHandleProperty"/>), tracked with mouse capture for the
/// duration of the gesture, and the resulting insertion index is handed to
/// <see cref="ReorderCommandProperty"/>. Rows themselves stay clickable for normal cell
/// editing, and the behavior is inert when no command is bound.
/// </summary>
/// <remarks>
/// The grip column is deliberately the only place the gesture starts: intercepting the
/// press on the row body would swallow the first click of every cell edit. Escape cancels a
/// drag in flight, and losing mouse capture for any reason abandons it, so a throwing
/// consumer can never leave the grid held hostage.
/// </remarks>
public static class RowReorderBehavior
{
    /// <summary>Distance from the viewport's top or bottom edge that triggers auto-scroll.</summary>
    private const double AutoScrollEdge = 28;

    /// <summary>Distance travelled per auto-scroll tick, in device-independent pixels; item-based scrolling moves one item instead.</summary>
    private const double AutoScrollStep = 16;

    /// <summary>Cadence of the auto-scroll tick while the pointer sits inside the scroll edge.</summary>
    private const int AutoScrollIntervalMilliseconds = 40;

    /// <summary>Opacity applied to the row being moved so the indicator owns its position.</summary>
    private const double DraggedOpacity = 0.4;

    /// <summary>Stroke width of the insertion indicator.</summary>
    private const double IndicatorThickness = 2;

    /// <summary>Horizontal inset of the indicator's end caps from each end of the grid.</summary>
    private const double IndicatorInset = 6;

    /// <summary>Radius of the indicator's end caps.</summary>
    private const double IndicatorDotRadius = 3;

    /// <summary>
    /// Resource key resolved at drag time so the indicator follows the active theme instead
    /// of freezing a brush captured at startup. Falls back to <see cref="SystemColors.HighlightBrush"/>
    /// when the grid is not themed, which keeps the behavior usable in isolation.
    /// </summary>
    private const string IndicatorBrushKey = "FcPrimaryBrush";

    /// <summary>The grid of the gesture in flight, or null while idle.</summary>
    private static DragState? _state;

    /// <summary>
    /// Command invoked with a <see cref="RowReorderRequest"/> once the pointer is released
    /// over a meaningful insertion point. Bind to a command owned by the hosting view model.
    /// </summary>
    public static readonly DependencyProperty ReorderCommandProperty =
        DependencyProperty.RegisterAttached(
            "ReorderCommand",
            typeof(ICommand),
            typeof(RowReorderBehavior),
            new PropertyMetadata(null, OnReorderCommandChanged));

    /// <summary>
    /// Marks an element as the grip that starts a reorder gesture. A press counts when it
    /// lands on the grip or on anything inside it, so in markup set it on an
    /// <see cref="Border"/> that is the whole content of a fixed-width template column.
    /// </summary>
    public static readonly DependencyProperty IsReorderHandleProperty =
        DependencyProperty.RegisterAttached(
            "IsReorderHandle",
            typeof(bool),
            typeof(RowReorderBehavior),
            new PropertyMetadata(false));

    public static ICommand? GetReorderCommand(DataGrid grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        return (ICommand?)grid.GetValue(ReorderCommandProperty);
    }

    public static void SetReorderCommand(DataGrid grid, ICommand? value)
    {
        ArgumentNullException.ThrowIfNull(grid);
        grid.SetValue(ReorderCommandProperty, value);
    }

    public static bool GetIsReorderHandle(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsReorderHandleProperty);
    }

    public static void SetIsReorderHandle(DependencyObject element, bool value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(IsReorderHandleProperty, value);
    }

    private static void OnReorderCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
        {
            return;
        }

        // The command may be rebound many times on the same grid, so this must attach and
        // detach idempotently.
        grid.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
        grid.PreviewMouseMove -= OnPreviewMouseMove;
        grid.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
        grid.LostMouseCapture -= OnLostMouseCapture;
        grid.Unloaded -= OnGridUnloaded;

        // A null or non-command value leaves the grid unhooked, and it also abandons a drag this
        // grid currently owns.
        if (e.NewValue is not ICommand)
        {
            CancelIfOwnedBy(grid);
            return;
        }

        grid.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        grid.PreviewMouseMove += OnPreviewMouseMove;
        grid.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        grid.LostMouseCapture += OnLostMouseCapture;
        grid.Unloaded += OnGridUnloaded;
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid
            || e.OriginalSource is not DependencyObject source
            || !IsWithinHandle(source, grid)
            || FindRow(source) is not { } row)
        {
            return;
        }

        // A leftover state here belongs to a drag whose release never reached this grid;
        // finish it cleanly before starting the next one rather than letting two overlap.
        Finish(commit: false);
        // The state is static, so only one reorder gesture can be in flight across every grid in
        // the process.
        _state = new DragState(grid, row, e.GetPosition(grid));

        grid.SelectedItem = row.Item;
        grid.Focus();
        // Marking the press handled keeps the DataGrid from acting on the grip press with its own
        // selection or editing. The row is selected above instead.
        e.Handled = true;
    }

    private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Every wired grid sees these events, but only the grid that owns the shared state may act
        // on them.
        if (_state is not { } state || !ReferenceEquals(sender, state.Grid))
        {
            return;
        }

        // Button released without the grid ever seeing the up: common when a dialog steals
        // the focus mid-drag. There is nothing to commit, just let go.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            Finish(commit: false);
            return;
        }

        var point = e.GetPosition(state.Grid);
        if (!state.IsDragging)
        {
            // Travel below the system's threshold is a click, not a drag.
            var travel = point - state.Origin;
            // This counts as a click only while both axes stay under their thresholds. Reaching
            // either threshold starts the drag.
            if (Math.Abs(travel.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(travel.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (!state.Begin())
            {
                // Begin fails only when the mouse capture was refused. Without capture the gesture
                // cannot be tracked, so it is dropped.
                Finish(commit: false);
                return;
            }
        }

        state.Track(point);
        e.Handled = true;
    }

    private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_state is not { } state || !ReferenceEquals(sender, state.Grid))
        {
            return;
        }

        // This is read before Finish because Finish tears the state down.
        var wasDragging = state.IsDragging;
        Finish(commit: true);

        // Only a real gesture owns the release. A grip press that never crossed the drag
        // threshold must still reach the grid like any other click.
        if (wasDragging)
        {
            e.Handled = true;
        }
    }

    private static void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Covers alt-tab, a stolen focus and the grid scrolled away under the pointer:
        // anything that took the capture from us means we no longer control the gesture.
        Finish(commit: false);
    }

    private static void OnGridUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid grid)
        {
            // Unloading cancels the drag but keeps the handlers attached, so a grid that is loaded
            // again still reacts.
            CancelIfOwnedBy(grid);
        }
    }

    private static void CancelIfOwnedBy(DataGrid grid)
    {
        if (_state is { } state && ReferenceEquals(state.Grid, grid))
        {
            Finish(commit: false);
        }
    }

    private static void Finish(bool commit)
    {
        if (_state is not { } state)
        {
            return;
        }

        // Clearing the field first makes any re-entry a no-op. Release drops the capture, that
        // raises LostMouseCapture, and OnLostMouseCapture calls Finish again.
        _state = null;
        RowReorderRequest? request;
        try
        {
            // This stays inside the try so that Release still runs if building the request throws.
            request = commit ? state.CreateRequest() : null;
        }
        finally
        {
            // Tear down before the command runs: the consumer reloads the grid, and doing
            // that with the capture and the adorner still attached would be a mess.
            state.Release();
        }

        if (request is null)
        {
            return;
        }

        // Read the command after the drag so a rebinding that happened while the pointer
        // was down wins over the one captured when the gesture started.
        var command = GetReorderCommand(state.Grid);
        // The command may have been unbound meanwhile, and CanExecute still gets a veto over the
        // request.
        if (command is not null && command.CanExecute(request))
        {
            command.Execute(request);
        }
    }

    /// <summary>True when <paramref name="source"/> sits under a grip before reaching the grid.</summary>
    private static bool IsWithinHandle(DependencyObject source, DataGrid grid)
    {
        // The walk stops at the grid, so a grip marker on an ancestor of the grid never counts.
        for (var current = source; current is not null && !ReferenceEquals(current, grid); current = GetParent(current))
        {
            if (GetIsReorderHandle(current))
            {
                return true;
            }
        }

        return false;
    }

    private static DataGridRow? FindRow(DependencyObject? source)
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is DataGridRow row)
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks the visual tree and falls back to the logical one, because a template part can
    /// legitimately be logical-only; plain visual lookup would stop short of it.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject element)
    {
        // VisualTreeHelper.GetParent throws for anything that is not a Visual or Visual3D, hence
        // the type check.
        return element is Visual or Visual3D
            ? VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);
    }

    /// <summary>
    /// This is a depth-first search that returns the first match in child order, or null when there
    /// is none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                return match;
            }

            if (FindDescendant<T>(child) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Tracks one gesture end to end. Construction, every event and release all happen on
    /// the dispatcher thread.
    /// </summary>
    private sealed class DragState
    {
        private readonly ScrollViewer? _scroll;
        private readonly DispatcherTimer _autoScrollTimer;
        private readonly Window? _window;

        private InsertionAdorner? _adorner;
        private AdornerLayer? _layer;
        private Point _lastPoint;
        /// <summary>
        /// -1 means no insertion point has resolved yet. CreateRequest turns that into no request.
        /// </summary>
        private int _insertIndex = -1;

        internal DragState(DataGrid grid, DataGridRow row, Point origin)
        {
            Grid = grid;
            Row = row;
            Origin = origin;
            _lastPoint = origin;
            // This may be null, in which case the auto-scroll tick does nothing.
            _scroll = FindDescendant<ScrollViewer>(grid);
            _window = Window.GetWindow(grid);
            _autoScrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(AutoScrollIntervalMilliseconds),
            };
            _autoScrollTimer.Tick += OnAutoScrollTick;
        }

        internal DataGrid Grid { get; }

        internal DataGridRow Row { get; }

        internal Point Origin { get; }

        internal bool IsDragging { get; private set; }

        /// <summary>Captures the pointer and raises the indicator; false to abandon instead.</summary>
        internal bool Begin()
        {
            if (IsDragging)
            {
                return true;
            }

            IsDragging = true;
            if (!Grid.CaptureMouse())
            {
                // This is reset on failure so that Release does not clear a cursor override this
                // gesture never set.
                IsDragging = false;
                return false;
            }

            // OverrideCursor applies to the whole application. Release clears it only when
            // IsDragging is true.
            Mouse.OverrideCursor = Cursors.Hand;
            Row.Opacity = DraggedOpacity;

            if (_window is not null)
            {
                _window.PreviewKeyDown += OnWindowPreviewKeyDown;
            }

            _layer = AdornerLayer.GetAdornerLayer(Grid);
            if (_layer is not null)
            {
                // The brush is looked up per drag, so a theme switch between drags is picked up.
                var brush = Grid.TryFindResource(IndicatorBrushKey) as Brush ?? SystemColors.HighlightBrush;
                _adorner = new InsertionAdorner(Grid, brush);
                _layer.Add(_adorner);
            }

            _autoScrollTimer.Start();
            return true;
        }

        internal void Track(Point point)
        {
            _lastPoint = point;
            Refresh();
        }

        /// <summary>Null when the pointer is not over anything that names a valid insertion.</summary>
        internal RowReorderRequest? CreateRequest()
        {
            // A grip click that never passed the threshold, or a row without an item, yields no
            // request.
            if (!IsDragging || _insertIndex < 0 || Row.Item is not { } item)
            {
                return null;
            }

            return new RowReorderRequest(item, _insertIndex);
        }

        internal void Release()
        {
            try
            {
                _autoScrollTimer.Stop();
                _autoScrollTimer.Tick -= OnAutoScrollTick;

                if (_window is not null)
                {
                    _window.PreviewKeyDown -= OnWindowPreviewKeyDown;
                }

                if (_adorner is not null)
                {
                    _layer?.Remove(_adorner);
                    _adorner = null;
                }

                RestoreOpacity();

                if (Grid.IsMouseCaptured)
                {
                    Grid.ReleaseMouseCapture();
                }
            }
            finally
            {
                // This sits in the finally block so the application cursor is restored even if the
                // teardown above throws.
                if (IsDragging)
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>Clears the opacity wherever the virtualized containers wandered to.</summary>
        private void RestoreOpacity()
        {
            Row.Opacity = 1;
            var generator = Grid.ItemContainerGenerator;
            // Every index is visited. ContainerFromIndex returns null for virtualized-away items,
            // and those are skipped.
            for (var i = 0; i < Grid.Items.Count; i++)
            {
                if (generator.ContainerFromIndex(i) is UIElement container)
                {
                    container.Opacity = 1;
                }
            }
        }

        private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            RowReorderBehavior.Finish(commit: false);
        }

        private void OnAutoScrollTick(object? sender, EventArgs e)
        {
            if (_scroll is null || !IsDragging)
            {
                return;
            }

            var height = Grid.ActualHeight;
            // With CanContentScroll the offset is measured in items, so 1 moves one row. Otherwise
            // 16 pixels are used.
            var step = _scroll.CanContentScroll ? 1 : AutoScrollStep;
            // For a grid 400 high, a pointer above y=28 scrolls up, below y=372 scrolls down, and
            // anywhere else it holds.
            var delta = _lastPoint.Y < AutoScrollEdge
                ? -step
                : _lastPoint.Y > height - AutoScrollEdge
                    ? step
                    : 0;

            if (delta != 0)
            {
                _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + delta);
            }

            // The rows move under a stationary pointer while scrolling, so the indicator has
            // to be recomputed even though no move event fired.
            Refresh();
        }

        private void Refresh()
        {
            if (!TryResolveTarget(out var index, out var indicatorY))
            {
                // When the target fails to resolve, the previous index and indicator position are
                // kept.
                return;
            }

            _insertIndex = index;
            _adorner?.MoveTo(indicatorY);
        }

        /// <summary>
        /// Resolves the insertion the current pointer position names: the upper half of a row
        /// inserts before it, the lower half after it.
        /// </summary>
        private bool TryResolveTarget(out int insertIndex, out double indicatorY)
        {
            insertIndex = -1;
            indicatorY = 0;

            // Hit testing uses the grid-relative point. A miss over a gap falls back to the first
            // or last realized row.
            var row = FindRow(VisualTreeHelper.HitTest(Grid, _lastPoint)?.VisualHit) ?? FindEdgeRow(_lastPoint.Y);
            if (row is null)
            {
                return false;
            }

            var sourceIndex = Grid.ItemContainerGenerator.IndexFromContainer(row);
            // This is negative when the row is not a container generated by this grid's generator.
            if (sourceIndex < 0)
            {
                return false;
            }

            var topLeft = row.TranslatePoint(new Point(), Grid);
            var top = topLeft.Y;
            // Example: a row with top 100 and height 24 has its midpoint at 112. y=112 inserts
            // before it and y=113 inserts after it.
            var after = _lastPoint.Y > top + (row.ActualHeight / 2);

            // The index counts the dragged row at its current position. Its own index and the one
            // after it therefore name its present slot.
            insertIndex = sourceIndex + (after ? 1 : 0);

            // The header is not part of the row range, so the indicator clamps to the body
            // instead of crossing it.
            var headerHeight = double.IsNaN(Grid.ColumnHeaderHeight) ? 0 : Grid.ColumnHeaderHeight;
            // Math.Clamp throws when min exceeds max, so the bottom is never allowed below the
            // header.
            var bodyBottom = Math.Max(headerHeight, Grid.ActualHeight);
            indicatorY = Math.Clamp(after ? top + row.ActualHeight : top, headerHeight, bodyBottom);

            return true;
        }

        /// <summary>
        /// The pointer left a row above the header or below the last row, which happens
        /// easily while auto-scrolling. Those positions read as the first and last insertion
        /// points rather than as an invalid gap.
        /// </summary>
        private DataGridRow? FindEdgeRow(double y)
        {
            var generator = Grid.ItemContainerGenerator;
            // An automatic header height is measured from the rendered header presenter instead.
            var headerHeight = double.IsNaN(Grid.ColumnHeaderHeight)
                ? FindDescendant<DataGridColumnHeadersPresenter>(Grid)?.ActualHeight ?? 0
                : Grid.ColumnHeaderHeight;
            // Above the header, the first realized row is used. Any other miss uses the last
            // realized row, which is not necessarily item 0 or the final item.
            if (y < headerHeight)
            {
                for (var i = 0; i < Grid.Items.Count; i++)
                {
                    if (generator.ContainerFromIndex(i) is DataGridRow row)
                    {
                        return row;
                    }
                }

                return null;
            }

            for (var i = Grid.Items.Count - 1; i >= 0; i--)
            {
                if (generator.ContainerFromIndex(i) is DataGridRow row)
                {
                    return row;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Draws the insertion indicator above the grid's rendered output, so no wrapper panel
    /// has to give up its own layout handling to make room for it.
    /// </summary>
    private sealed class InsertionAdorner : Adorner
    {
        private readonly Pen _pen;
        private readonly Brush _brush;
        /// <summary>
        /// NaN means nothing is drawn until the first MoveTo.
        /// </summary>
        private double _y = double.NaN;

        internal InsertionAdorner(UIElement adorned, Brush brush) : base(adorned)
        {
            // Hit testing must keep targeting the real rows underneath the line.
            IsHitTestVisible = false;
            _brush = brush;
            _pen = new Pen(brush, IndicatorThickness);
            // Freezing is skipped when the brush cannot be frozen, and the pen then stays mutable.
            if (_pen.CanFreeze)
            {
                _pen.Freeze();
            }
        }

        internal void MoveTo(double y)
        {
            // Moves under half a pixel skip the repaint.
            if (Math.Abs(_y - y) < 0.5 && !double.IsNaN(_y))
            {
                return;
            }

            _y = y;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            ArgumentNullException.ThrowIfNull(drawingContext);

            base.OnRender(drawingContext);

            if (double.IsNaN(_y) || AdornedElement is not FrameworkElement panel)
            {
                return;
            }

            // Whole pixels keep the 2px stroke crisp on fractionally scaled displays.
            var y = Math.Round(_y) + 0.5;
            // Max keeps the right end from crossing the left cap when the grid is narrower than
            // twice the inset.
            var width = Math.Max(IndicatorInset, panel.ActualWidth - IndicatorInset);

            drawingContext.DrawLine(
                _pen,
                new Point(IndicatorInset, y),
                new Point(width, y));

            drawingContext.DrawEllipse(_brush, null, new Point(IndicatorInset, y), IndicatorDotRadius, IndicatorDotRadius);
            drawingContext.DrawEllipse(_brush, null, new Point(width, y), IndicatorDotRadius, IndicatorDotRadius);
        }
    }
}
