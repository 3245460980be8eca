/*
 * Turns mouse input on an element into pan, zoom and fit calls on a bound ImageCanvasViewModel.
 * Setting Canvas wires wheel, button, move, leave and size events, and pushes the element's size
 * to the view model. A left press stores a private PanGesture and captures the mouse; moves pan
 * relative to that stored start, and release or leave clears it. A double click switches between
 * fit and actual size.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using SelvoMex.App.ViewModels.Imaging;

namespace SelvoMex.App.Behaviors;

public static class ImageCanvasBehavior
{
    /// <summary>
    /// Start is the press position in element coordinates; Origin is the viewport at that moment,
    /// so every move is measured from the same base.
    /// </summary>
    private sealed record PanGesture(Point Start, ImageViewport Origin);

    public static readonly DependencyProperty CanvasProperty =
        DependencyProperty.RegisterAttached(
            nameof(CanvasProperty).Replace("Property", ""),
            typeof(ImageCanvasViewModel),
            typeof(ImageCanvasBehavior),
            new PropertyMetadata(null, OnCanvasChanged));

    /// <summary>
    /// Private per-element slot for the gesture in progress; null means no pan is active.
    /// </summary>
    private static readonly DependencyProperty GestureProperty =
        DependencyProperty.RegisterAttached(
            nameof(GestureProperty).Replace("Property", ""),
            typeof(PanGesture),
            typeof(ImageCanvasBehavior),
            new PropertyMetadata(null));

    public static ImageCanvasViewModel? GetCanvas(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (ImageCanvasViewModel?)element.GetValue(CanvasProperty);
    }

    public static void SetCanvas(FrameworkElement element, ImageCanvasViewModel? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(CanvasProperty, value);
    }

    private static void OnCanvasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        // Handlers are removed before being added again, so changing from one view model to
        // another never doubles the subscriptions.
        element.MouseWheel -= OnMouseWheel;
        element.MouseLeftButtonDown -= OnMouseDown;
        element.MouseMove -= OnMouseMove;
        element.MouseLeftButtonUp -= OnMouseUp;
        element.MouseLeave -= OnMouseUp;
        element.SizeChanged -= OnSizeChanged;

        if (e.NewValue is null)
            return;

        element.MouseWheel += OnMouseWheel;
        element.MouseLeftButtonDown += OnMouseDown;
        element.MouseMove += OnMouseMove;
        element.MouseLeftButtonUp += OnMouseUp;
        element.MouseLeave += OnMouseUp;
        element.SizeChanged += OnSizeChanged;

        // An element that is already laid out raises no SizeChanged right away, so its current
        // size is sent now; a width of 0 means no layout yet, and SizeChanged supplies the size
        // later.
        if (e.NewValue is ImageCanvasViewModel canvas && element.ActualWidth > 0)
            canvas.Resize(element.ActualWidth, element.ActualHeight);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement element && GetCanvas(element) is { } canvas)
            canvas.Resize(e.NewSize.Width, e.NewSize.Height);
    }

    private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not FrameworkElement element || GetCanvas(element) is not { } canvas)
            return;

        var point = e.GetPosition(element);
        canvas.Wheel(e.Delta, point.X, point.Y);
        e.Handled = true;
    }

    private static void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || GetCanvas(element) is not { } canvas)
            return;

        // Double-clic : bascule rapide ajustée / taille réelle
        if (e.ClickCount == 2)
        {
            // If the scale equals the fit scale within 1e-6, for example 0.5 and 0.5, the view
            // goes to actual size; any other scale goes back to fit.
            if (Math.Abs(canvas.Viewport.Scale - canvas.Viewport.FitScale) < 1e-6)
                canvas.Actual();
            else
                canvas.Fit();
            e.Handled = true;
            return;
        }

        // The capture keeps MouseMove and MouseLeftButtonUp coming to this element while the
        // pointer is dragged outside it.
        SetGesture(element, new PanGesture(e.GetPosition(element), canvas.Viewport));
        canvas.IsGesturing = true;
        element.CaptureMouse();
        e.Handled = true;
    }

    private static void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement element
            || GetGesture(element) is not { } gesture
            || GetCanvas(element) is not { } canvas)
            return;

        var point = e.GetPosition(element);
        // The offset is the total movement since the press, applied to the saved viewport: a press
        // at (100, 50) and a move to (130, 40) call Pan(origin, 30, -10).
        canvas.Pan(gesture.Origin, point.X - gesture.Start.X, point.Y - gesture.Start.Y);
    }

    private static void OnMouseUp(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement element
            || GetGesture(element) is null)
            return;

        // Runs only while a gesture is active, so a plain MouseLeave without a press changes
        // nothing.
        SetGesture(element, null);
        element.ReleaseMouseCapture();

        if (GetCanvas(element) is { } canvas)
            canvas.IsGesturing = false;
    }

    private static PanGesture? GetGesture(FrameworkElement element)
        => (PanGesture?)element.GetValue(GestureProperty);

    private static void SetGesture(FrameworkElement element, PanGesture? gesture)
        => element.SetValue(GestureProperty, gesture);
}
