/*
 * Lays out, draws and handles mouse input for the appointment grid that acts as the items panel of
 * an AgendaGridControl. MeasureOverride reads the owner's hours, slot size and columns into
 * _metrics, turns each child into an AgendaCell, assigns lanes and keeps the results in _cells.
 * ArrangeOverride, hit testing, keyboard navigation and the gestures all read that same _cells map
 * and _metrics snapshot, so a measure pass must come before any of them. A press on a block starts
 * a Gesture, moves update its preview and re-arrange, and release converts the preview back to
 * snapped times and raises a move or resize request on the owner. The owner link, its property
 * subscriptions and the column collection handler are set up on Loaded and removed on Unloaded.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SelvoMex.App.Controls.Agenda;

/// <summary>
/// Panneau des éléments de <see cref="AgendaGridControl"/> (son <c>ItemsPanel</c>) : place chaque
/// bloc selon sa colonne et ses heures, répartit les chevauchements d'une colonne en couloirs,
/// dessine l'en-tête des colonnes, la colonne des heures, la grille et la ligne de l'heure
/// courante, et porte les gestes : clic sur une case vide (création), clic et double clic sur un
/// bloc (sélection, ouverture), glisser un bloc (déplacement), glisser son bord bas
/// (redimensionnement). Les gestes aboutis remontent à la grille, qui exécute ses commandes.
/// </summary>
public class AgendaCanvas : Panel
{
    private const double HourFontSize = 11;
    private const double HeaderFontSize = 12;
    private const double TextMargin = 6;

    // Proprietes de la grille qui changent la mise en page ou le dessin.
    private static readonly DependencyProperty[] OwnerLayoutProperties =
    [
        AgendaGridControl.StartHourProperty, AgendaGridControl.EndHourProperty, AgendaGridControl.SlotMinutesProperty,
        AgendaGridControl.SlotHeightProperty, AgendaGridControl.HeaderHeightProperty, AgendaGridControl.ColumnsProperty,
        AgendaGridControl.CurrentTimeProperty, AgendaGridControl.SeparatorBrushProperty, AgendaGridControl.GridLineBrushProperty,
        AgendaGridControl.HourBrushProperty, AgendaGridControl.HeaderBackgroundProperty, AgendaGridControl.HeaderForegroundProperty,
        AgendaGridControl.CurrentTimeBrushProperty,
    ];

    /// <summary>
    /// Child-to-cell map after lane assignment, rebuilt on every measure; children outside the day
    /// window or with an unknown column have no entry.
    /// </summary>
    private readonly Dictionary<UIElement, AgendaCell> _cells = [];
    private AgendaGridControl? _owner;
    private INotifyCollectionChanged? _observedColumns;
    /// <summary>
    /// Placeholder metrics with a single column, used until the first measure replaces them with
    /// the owner's values.
    /// </summary>
    private AgendaMetrics _metrics = AgendaLayout.CreateMetrics(
        AgendaLayout.DefaultStartHour, AgendaLayout.DefaultEndHour, AgendaLayout.DefaultSlotMinutes,
        AgendaLayout.DefaultSlotHeight, AgendaLayout.DefaultHeaderHeight, AgendaLayout.DefaultColumnWidth, 1);
    /// <summary>
    /// Snapshot of the owner's columns taken at measure time; column indexes in cells refer to this
    /// list.
    /// </summary>
    private IReadOnlyList<object> _columns = [];
    /// <summary>
    /// Null when no press is in progress; set on mouse down over a block and cleared on release,
    /// cancel or lost capture.
    /// </summary>
    private Gesture? _gesture;

    public AgendaCanvas()
    {
        // A transparent rather than null background makes empty areas hit-testable, so clicks on
        // free slots reach OnMouseLeftButtonDown.
        Background = Brushes.Transparent;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Annule le glissement en cours : le bloc reprend sa place, aucune commande n'est exécutée.</summary>
    public void CancelGesture()
    {
        if (_gesture is null)
        {
            return;
        }

        // Clearing the gesture before re-arranging makes ArrangeOverride use the block's cell
        // rectangle again instead of the preview.
        _gesture = null;
        if (IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
        InvalidateArrange();
    }

    /// <summary>Bloc voisin de <paramref name="current"/> dans la direction donnée ; <see langword="null"/> s'il n'y en a pas.</summary>
    public object? GetNeighbour(object current, AgendaNavigationDirection direction)
    {
        var placed = _cells.Select(pair => (Item: ItemOf(pair.Key), Cell: pair.Value)).ToList();
        // When the item has no placed block, the default tuple has a null Item; ItemOf itself
        // never returns null.
        var origin = placed.FirstOrDefault(p => Equals(p.Item, current));
        if (origin.Item is null)
        {
            return null;
        }

        var start = origin.Cell.Start;
        var column = origin.Cell.Column;
        switch (direction)
        {
            case AgendaNavigationDirection.Earlier:
                return placed.Where(p => p.Cell.Column == column && p.Cell.Start < start)
                    .OrderByDescending(p => p.Cell.Start).Select(p => p.Item).FirstOrDefault();
            case AgendaNavigationDirection.Later:
                return placed.Where(p => p.Cell.Column == column && p.Cell.Start > start)
                    .OrderBy(p => p.Cell.Start).Select(p => p.Item).FirstOrDefault();
            default:
                // Any direction other than Earlier, Later or NextColumn searches leftward. Global
                // blocks (column -1) are never a column target.
                var step = direction == AgendaNavigationDirection.NextColumn ? 1 : -1;
                var target = placed.Where(p => p.Cell.Column >= 0 && Math.Sign(p.Cell.Column - column) == step)
                    .Select(p => p.Cell.Column)
                    .OrderBy(c => Math.Abs(c - column))
                    .DefaultIfEmpty(-1)
                    .First();
                // Picks the block in the nearest column whose start is closest in time: from 10:00
                // in column 1, column 2 holding 9:30 and 11:00 yields 9:30.
                return target < 0
                    ? null
                    : placed.Where(p => p.Cell.Column == target)
                        .OrderBy(p => Math.Abs((p.Cell.Start - start).Ticks))
                        .Select(p => p.Item).FirstOrDefault();
        }
    }

    /// <summary>Fait défiler la grille jusqu'au bloc de <paramref name="item"/>.</summary>
    public void BringItemIntoView(object item)
    {
        foreach (UIElement child in InternalChildren)
        {
            // Only the first child carrying the item is scrolled to.
            if (Equals(ItemOf(child), item) && child is FrameworkElement element)
            {
                element.BringIntoView();
                return;
            }
        }
    }

    /// <summary>Marque le bloc de l'élément sélectionné, et lui seul.</summary>
    public void RefreshSelection(object? selected)
    {
        foreach (UIElement child in InternalChildren)
        {
            if (FindBlock(child) is { } block)
            {
                // Each child's visual subtree is searched, so a templated container still exposes
                // its block.
                block.IsBlockSelected = selected is not null && Equals(ItemOf(child), selected);
            }
        }
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        _columns = _owner?.Columns?.Cast<object>().ToList() ?? [];
        var columnCount = Math.Max(1, _columns.Count);
        // With unbounded or too narrow width the default column width is used; otherwise the space
        // right of the gutter is shared, e.g. 1000 wide with a 60 gutter and 4 columns gives 235
        // each.
        var columnWidth = double.IsFinite(availableSize.Width) && availableSize.Width > AgendaLayout.GutterWidth
            ? (availableSize.Width - AgendaLayout.GutterWidth) / columnCount
            : AgendaLayout.DefaultColumnWidth;
        _metrics = AgendaLayout.CreateMetrics(
            _owner?.StartHour ?? AgendaLayout.DefaultStartHour,
            _owner?.EndHour ?? AgendaLayout.DefaultEndHour,
            _owner?.SlotMinutes ?? AgendaLayout.DefaultSlotMinutes,
            _owner?.SlotHeight ?? AgendaLayout.DefaultSlotHeight,
            _owner?.HeaderHeight ?? AgendaLayout.DefaultHeaderHeight,
            columnWidth,
            columnCount);

        var children = InternalChildren.Cast<UIElement>().ToList();
        // Cells may be null for children that are not shown; AssignLanes receives the whole array
        // together with the column count.
        var cells = children.Select(CellOf).ToArray();
        AgendaLayout.AssignLanes(cells, _metrics.ColumnCount);

        _cells.Clear();
        for (var index = 0; index < children.Count; index++)
        {
            if (cells[index] is { } cell)
            {
                // LaneCount is forced to at least 1 so RectOf never divides the column by zero
                // lanes.
                var placed = cell with { LaneCount = Math.Max(1, cell.LaneCount) };
                _cells[children[index]] = placed;
                var rect = RectOf(placed);
                children[index].Measure(rect.Size);
            }
            else
            {
                // Hidden children still get a measure pass, with no space.
                children[index].Measure(Size.Empty);
            }
        }

        // The desired size comes from the metrics, not from availableSize, so an enclosing scroll
        // viewer can scroll the full day.
        return new Size(_metrics.TotalWidth, _metrics.TotalHeight);
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (UIElement child in InternalChildren)
        {
            if (!_cells.TryGetValue(child, out var cell))
            {
                // Children without a cell are arranged into an empty rectangle, which hides them.
                child.Arrange(new Rect());
                continue;
            }

            var rect = RectOf(cell);
            // Only a child whose gesture has passed the drag threshold follows the preview; a
            // plain press leaves it in place.
            if (_gesture is { IsDragging: true } gesture && ReferenceEquals(gesture.Child, child))
            {
                rect = gesture.Preview;
            }
            child.Arrange(rect);
        }

        return finalSize;
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext dc)
    {
        ArgumentNullException.ThrowIfNull(dc);
        base.OnRender(dc);

        var metrics = _metrics;
        // Lines and the current-time bar extend over the wider of the real width and the computed
        // grid width.
        var width = Math.Max(ActualWidth, metrics.TotalWidth);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        if (_owner?.HeaderBackground is { } headerBackground && metrics.HeaderHeight > 0)
        {
            dc.DrawRectangle(headerBackground, null, new Rect(0, 0, width, metrics.HeaderHeight));
        }

        // Lignes de la grille : une par creneau, plus marquee a l'heure pleine.
        if (_owner?.GridLineBrush is { } gridBrush)
        {
            var hourPen = Frozen(new Pen(gridBrush, 1));
            var slotPen = Frozen(new Pen(gridBrush, 0.5) { DashStyle = DashStyles.Dot });
            for (var slot = 0; slot <= metrics.SlotCount; slot++)
            {
                var time = metrics.DayStart + TimeSpan.FromMinutes(slot * metrics.SlotMinutes);
                // Rounding then adding half a pixel centres one-pixel lines on a device pixel so
                // they stay sharp.
                var y = Math.Round(metrics.YFromTime(time)) + 0.5;
                dc.DrawLine(AgendaLayout.IsHourMark(time) ? hourPen : slotPen, new Point(AgendaLayout.GutterWidth, y), new Point(width, y));
            }
        }

        // Separateurs verticaux : apres la colonne des heures et entre les colonnes.
        if (_owner?.SeparatorBrush is { } separatorBrush)
        {
            var pen = Frozen(new Pen(separatorBrush, 1));
            // ColumnCount + 1 lines: the gutter's right edge, each column boundary and the right
            // edge of the last column.
            for (var column = 0; column <= metrics.ColumnCount; column++)
            {
                var x = Math.Round(metrics.XFromColumn(column)) + 0.5;
                dc.DrawLine(pen, new Point(x, 0), new Point(x, metrics.TotalHeight));
            }
        }

        // Heures pleines dans la colonne de gauche.
        var hourBrush = _owner?.HourBrush ?? TextElement.GetForeground(this);
        // The end hour is included, so an 8 to 18 window shows eleven labels.
        for (var time = metrics.DayStart; time <= metrics.DayEnd; time += TimeSpan.FromHours(1))
        {
            var text = Text(time.ToString(@"hh\:mm", CultureInfo.InvariantCulture), HourFontSize, hourBrush, typeface, dpi);
            // The first label is aligned to its top so it is not cut off; the others are centred
            // on their line, and Math.Min keeps the last one inside the grid.
            var y = metrics.YFromTime(time) - (time == metrics.DayStart ? 0 : text.Height / 2);
            dc.DrawText(text, new Point(AgendaLayout.GutterWidth - TextMargin - text.Width, Math.Min(y, metrics.TotalHeight - text.Height)));
        }

        // Titres des colonnes.
        var headerBrush = _owner?.HeaderForeground ?? TextElement.GetForeground(this);
        // With a zero header height no titles are drawn at all.
        for (var column = 0; column < _columns.Count && metrics.HeaderHeight > 0; column++)
        {
            // A column implementing IAgendaColumn supplies its own header; any other object uses
            // its ToString, and null gives an empty title.
            var header = _columns[column] is IAgendaColumn described ? described.Header : _columns[column]?.ToString() ?? string.Empty;
            var text = Text(header, HeaderFontSize, headerBrush, typeface, dpi);
            text.MaxTextWidth = Math.Max(1, metrics.ColumnWidth - 2 * TextMargin);
            text.MaxLineCount = 1;
            text.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(text, new Point(metrics.XFromColumn(column) + TextMargin, (metrics.HeaderHeight - text.Height) / 2));
        }

        // Heure courante.
        if (_owner?.CurrentTime is { } now && now >= metrics.DayStart && now <= metrics.DayEnd
            && _owner.CurrentTimeBrush is { } nowBrush)
        {
            var y = metrics.YFromTime(now);
            dc.DrawLine(Frozen(new Pen(nowBrush, 2)), new Point(AgendaLayout.GutterWidth, y), new Point(width, y));
        }
    }

    /// <inheritdoc />
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseLeftButtonDown(e);
        if (_owner is null)
        {
            return;
        }

        var position = e.GetPosition(this);
        var child = ChildFrom(e.OriginalSource as DependencyObject);
        if (child is not null && _cells.TryGetValue(child, out var cell))
        {
            var item = ItemOf(child);
            // The first click of a double click has already started a gesture; it is cancelled so
            // the open request is not followed by a move.
            if (e.ClickCount >= 2)
            {
                CancelGesture();
                _owner.RequestOpen(item);
                e.Handled = true;
                return;
            }

            _owner.SelectedItem = item;
            var rect = RectOf(cell);
            // A press within the grip height above the block's bottom edge resizes; anywhere else
            // on the block moves it.
            var kind = position.Y >= rect.Bottom - AgendaLayout.ResizeGripHeight ? GestureKind.Resize : GestureKind.Move;
            _gesture = new Gesture(child, item, cell, kind, position, rect);
            // Capturing the mouse keeps move and release events coming to the panel even when the
            // pointer leaves it.
            CaptureMouse();
            _owner.Focus();
            e.Handled = true;
            return;
        }

        // Only presses below the header and right of the hour gutter create; the time is clamped
        // into the day and snapped down to the slot containing it.
        if (position.Y >= _metrics.GridTop && position.X >= AgendaLayout.GutterWidth)
        {
            var column = _metrics.ColumnFromX(position.X);
            var start = _metrics.SnapDown(_metrics.Clamp(_metrics.TimeFromY(position.Y)));
            // ColumnKeyAt gives null when the computed index is outside the column list.
            _owner.RequestCreateAtSlot(new AgendaSlot(ColumnKeyAt(column), start));
            e.Handled = true;
        }
    }

    /// <inheritdoc />
    protected override void OnMouseMove(MouseEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseMove(e);
        var position = e.GetPosition(this);

        if (_gesture is not { } gesture)
        {
            var hovered = ChildFrom(e.OriginalSource as DependencyObject);
            // With no gesture, the cursor only gives feedback: a vertical resize cursor over a
            // block's bottom grip, the inherited cursor elsewhere.
            Cursor = hovered is not null && _cells.TryGetValue(hovered, out var cell)
                     && position.Y >= RectOf(cell).Bottom - AgendaLayout.ResizeGripHeight
                ? Cursors.SizeNS
                : null;
            return;
        }

        var delta = position - gesture.Origin;
        // The system drag distances filter out small jitters on a click; once dragging has started
        // the threshold is no longer checked.
        if (!gesture.IsDragging
            && Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        gesture.IsDragging = true;
        var original = gesture.Original;
        // A move shifts the whole rectangle by the pointer offset; a resize keeps the top and
        // changes only the height, never below MinBlockHeight.
        gesture.Preview = gesture.Kind == GestureKind.Move
            ? new Rect(original.X + delta.X, original.Y + delta.Y, original.Width, original.Height)
            : new Rect(original.X, original.Y, original.Width,
                Math.Max(AgendaLayout.MinBlockHeight, original.Height + delta.Y));
        InvalidateArrange();
    }

    /// <inheritdoc />
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnMouseLeftButtonUp(e);
        if (_gesture is not { } gesture)
        {
            return;
        }

        // The gesture is cleared before capture is released, so the resulting OnLostMouseCapture
        // finds nothing to cancel, and the block returns to its cell until the data changes.
        _gesture = null;
        ReleaseMouseCapture();
        InvalidateArrange();
        // A press that never passed the drag threshold is just a selection, which was already made
        // on mouse down.
        if (!gesture.IsDragging || _owner is null)
        {
            return;
        }

        var metrics = _metrics;
        var duration = gesture.Cell.End - gesture.Cell.Start;
        if (gesture.Kind == GestureKind.Move)
        {
            var start = metrics.Snap(metrics.TimeFromY(gesture.Preview.Top));
            // A block that would run past the day end is pulled back: with an 18:00 end and 45
            // minutes dropped at 17:30, start becomes SnapDown(17:15).
            if (start + duration > metrics.DayEnd)
            {
                start = metrics.SnapDown(metrics.DayEnd - duration);
            }

            // Global blocks stay global; others take the column under the preview's horizontal
            // centre.
            var column = gesture.Cell.Column < 0
                ? -1
                : metrics.ColumnFromX(gesture.Preview.Left + gesture.Preview.Width / 2);
            var columnKey = column < 0 ? null : ColumnKeyAt(column);
            // No request is raised when the block lands on its original slot and column.
            if (start != gesture.Cell.Start || column != gesture.Cell.Column)
            {
                _owner.RequestMove(new AgendaMoveRequest(gesture.Item, columnKey, start));
            }
        }
        else
        {
            var end = metrics.Snap(metrics.TimeFromY(gesture.Preview.Bottom));
            var shortest = gesture.Cell.Start + TimeSpan.FromMinutes(metrics.SlotMinutes);
            // The end stays at least one slot after the start: with 15-minute slots, a 9:00 block
            // whose end snaps to 9:00 gets 9:15.
            if (end < shortest)
            {
                end = shortest;
            }
            if (end != gesture.Cell.End)
            {
                _owner.RequestResize(new AgendaResizeRequest(gesture.Item, end));
            }
        }
        e.Handled = true;
    }

    /// <inheritdoc />
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Capture lost to another window or control drops the gesture without raising any request.
        if (_gesture is not null)
        {
            _gesture = null;
            InvalidateArrange();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The panel learns its grid only once loaded, through the ItemsControl that uses it as
        // items panel; any other host leaves it without owner and without gestures.
        _owner = ItemsControl.GetItemsOwner(this) as AgendaGridControl;
        if (_owner is null)
        {
            return;
        }

        foreach (var property in OwnerLayoutProperties)
        {
            // Property-change subscriptions hold the panel from the owner, so OnUnloaded removes
            // exactly the same list.
            DependencyPropertyDescriptor.FromProperty(property, typeof(AgendaGridControl))
                .AddValueChanged(_owner, OnOwnerPropertyChanged);
        }
        ObserveColumns(_owner.Columns);
        // Registering with the owner lets the grid call back into this panel, for example for
        // selection, navigation or cancelling.
        _owner.AttachCanvas(this);
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // A press still in progress is dropped before the owner link is cut.
        CancelGesture();
        if (_owner is null)
        {
            return;
        }

        foreach (var property in OwnerLayoutProperties)
        {
            DependencyPropertyDescriptor.FromProperty(property, typeof(AgendaGridControl))
                .RemoveValueChanged(_owner, OnOwnerPropertyChanged);
        }
        ObserveColumns(null);
        _owner.DetachCanvas(this);
        _owner = null;
    }

    private void OnOwnerPropertyChanged(object? sender, EventArgs e)
    {
        // The owner may have been given a new Columns collection, so the collection subscription
        // is refreshed before re-measuring.
        ObserveColumns(_owner?.Columns);
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void ObserveColumns(IEnumerable? columns)
    {
        // Repeated calls with the same collection keep a single handler.
        if (ReferenceEquals(_observedColumns, columns))
        {
            return;
        }
        if (_observedColumns is not null)
        {
            _observedColumns.CollectionChanged -= OnColumnsChanged;
        }
        // A collection without change notification is not watched; its changes are only seen when
        // an owner property changes.
        _observedColumns = columns as INotifyCollectionChanged;
        if (_observedColumns is not null)
        {
            _observedColumns.CollectionChanged += OnColumnsChanged;
        }
    }

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    // Cellule d'un enfant : colonne de sa cle (-1 pour un element global), heures bornees a la fenetre du jour.
    private AgendaCell? CellOf(UIElement child)
    {
        if (LayoutItemOf(child) is not { } item)
        {
            return null;
        }

        var start = item.StartAt.TimeOfDay;
        // An appointment ending on a later date is cut at the end of the day window; one entirely
        // outside the window is not placed.
        var end = item.EndAt.Date > item.StartAt.Date ? _metrics.DayEnd : item.EndAt.TimeOfDay;
        if (end <= _metrics.DayStart || start >= _metrics.DayEnd)
        {
            return null;
        }

        int column;
        if (item.ColumnKey is null)
        {
            // An item without a column key is global and spans every column.
            column = -1;
        }
        else
        {
            column = IndexOfColumn(item.ColumnKey);
            if (column < 0)
            {
                // An item whose key matches no column is hidden.
                return null;
            }
        }

        start = _metrics.Clamp(start);
        // A zero or negative length is widened to one slot, then clamped: 17:45 to 17:45 with
        // 30-minute slots becomes 17:45 to 18:15, cut at the window end.
        end = _metrics.Clamp(end <= start ? start + TimeSpan.FromMinutes(_metrics.SlotMinutes) : end);
        // Lane 0 of 1 is a starting value, replaced by lane assignment during measure.
        return new AgendaCell(column, start, end, 0, 1);
    }

    private Rect RectOf(AgendaCell cell)
    {
        var metrics = _metrics;
        var top = metrics.YFromTime(cell.Start);
        // Very short appointments still get MinBlockHeight so they remain clickable.
        var height = Math.Max(AgendaLayout.MinBlockHeight, metrics.YFromTime(cell.End) - top);
        if (cell.Column < 0)
        {
            var left = metrics.XFromColumn(0) + AgendaLayout.ColumnPadding;
            // Global blocks start at column 0 and cover all columns, with padding at both outer
            // edges only.
            return new Rect(left, top, Math.Max(0, metrics.ColumnCount * metrics.ColumnWidth - 2 * AgendaLayout.ColumnPadding), height);
        }

        var lanes = Math.Max(1, cell.LaneCount);
        // Lanes share the padded column minus the gaps between them: a 120 column, 4 padding, 2
        // gap and 3 lanes give 108, lanes 36 wide, lane 2 at 80 from the column edge.
        var usable = metrics.ColumnWidth - 2 * AgendaLayout.ColumnPadding - (lanes - 1) * AgendaLayout.LaneGap;
        var laneWidth = Math.Max(0, usable / lanes);
        var x = metrics.XFromColumn(cell.Column) + AgendaLayout.ColumnPadding + cell.Lane * (laneWidth + AgendaLayout.LaneGap);
        return new Rect(x, top, laneWidth, height);
    }

    private int IndexOfColumn(object key)
    {
        for (var index = 0; index < _columns.Count; index++)
        {
            var column = _columns[index];
            // Keys are compared with Equals; the first matching column wins.
            if (Equals(column is IAgendaColumn described ? described.Key : column, key))
            {
                return index;
            }
        }
        return -1;
    }

    private object? ColumnKeyAt(int index)
        => index >= 0 && index < _columns.Count
            ? _columns[index] is IAgendaColumn described ? described.Key : _columns[index]
            : null;

    // Element de donnees porte par un enfant : l'element de la liste, sinon l'enfant lui-meme.
    private object ItemOf(UIElement child)
    {
        var item = _owner?.ItemContainerGenerator.ItemFromContainer(child);
        // A child that is not a generated container yields UnsetValue, so the child itself stands
        // as the item and the result is never null.
        return item is null || item == DependencyProperty.UnsetValue ? child : item;
    }

    /// <summary>
    /// The layout data is looked for on the item, then on the element, then on its DataContext.
    /// </summary>
    private IAgendaLayoutItem? LayoutItemOf(UIElement child)
        => ItemOf(child) as IAgendaLayoutItem
           ?? child as IAgendaLayoutItem
           ?? (child as FrameworkElement)?.DataContext as IAgendaLayoutItem;

    // Enfant direct du panneau qui contient l'element touche.
    private UIElement? ChildFrom(DependencyObject? source)
    {
        while (source is not null)
        {
            // Content elements such as text runs are not visuals, so their logical parent is
            // followed instead.
            var parent = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            if (ReferenceEquals(parent, this))
            {
                return source as UIElement;
            }
            source = parent;
        }
        return null;
    }

    /// <summary>
    /// Depth-first search of the visual subtree; the first block found is returned.
    /// </summary>
    private static AppointmentBlockControl? FindBlock(DependencyObject element)
    {
        if (element is AppointmentBlockControl block)
        {
            return block;
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            if (FindBlock(VisualTreeHelper.GetChild(element, index)) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private static FormattedText Text(string text, double size, Brush brush, Typeface typeface, double pixelsPerDip)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, pixelsPerDip);

    /// <summary>
    /// Frozen pens cannot change afterwards, which lets WPF render them without tracking changes.
    /// </summary>
    private static Pen Frozen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    private enum GestureKind
    {
        Move,
        Resize,
    }

    // Geste en cours : l'enfant saisi, sa cellule de depart et l'apercu de sa nouvelle place.
    private sealed class Gesture(UIElement child, object item, AgendaCell cell, GestureKind kind, Point origin, Rect original)
    {
        public UIElement Child { get; } = child;
        public object Item { get; } = item;
        public AgendaCell Cell { get; } = cell;
        public GestureKind Kind { get; } = kind;
        public Point Origin { get; } = origin;
        public Rect Original { get; } = original;
        public Rect Preview { get; set; } = original;
        public bool IsDragging { get; set; }
    }
}
