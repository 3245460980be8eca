using System.Windows.Media;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Immutable zoom/pan/rotation state for the annotation surface, held in
/// content pixels.
/// </summary>
/// <remarks>
/// One <see cref="Matrix"/> into a single <c>MatrixTransform</c>. Rotation is
/// always a quarter turn, and the fit scale only ever shrinks.
/// </remarks>
public readonly record struct ImageViewport(
    double ContentWidth, double ContentHeight,
    double ViewportWidth, double ViewportHeight,
    int Quarter, double Scale, double OffsetX, double OffsetY)
{
    /// <summary>Ceiling of the slider and wheel.</summary>
    public const double MaxScale = 8.0;
    /// <summary>
    /// Tolerance for treating dimensions as zero and scales as unchanged.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// A zero or negative dimension (a collapsed layout column, or a corrupt
    /// attachment) every operation must pass straight through.
    /// </summary>
    public bool IsDegenerate =>
        ContentWidth <= Epsilon || ContentHeight <= Epsilon
        || ViewportWidth <= Epsilon || ViewportHeight <= Epsilon;

    /// <summary>
    /// A negative Quarter still works here, because -1 % 2 is -1, which is non-zero.
    /// </summary>
    private bool IsQuarterTurned => Quarter % 2 != 0;

    public double RotatedWidth => IsQuarterTurned ? ContentHeight : ContentWidth;
    public double RotatedHeight => IsQuarterTurned ? ContentWidth : ContentHeight;

    /// <summary>
    /// Contain-fit, never amplifying a small image above its pixel size.
    /// </summary>
    public double FitScale => IsDegenerate
        ? 1.0
        : Math.Min(Math.Min(ViewportWidth / RotatedWidth, ViewportHeight / RotatedHeight), 1.0);

    /// <summary>
    /// The floor the slider and the wheel share, so the two controls can
    /// never disagree on it. Fit for a large radiograph; never above 1.
    /// </summary>
    public double MinScale => Math.Min(FitScale, 1.0);

    /// <summary>
    /// Current scale as a multiple of the Fit scale — the 100% baseline.
    /// </summary>
    public double ZoomRatio => FitScale <= Epsilon ? 1.0 : Scale / FitScale;

    public double RenderedWidth => RotatedWidth * Scale;
    public double RenderedHeight => RotatedHeight * Scale;

    /// <summary>
    /// View centre as a fraction of the rendered content, so a view can be
    /// restored at the same centre on another viewport size.
    /// </summary>
    public double CenterU => NormalizedCenter(OffsetX, RenderedWidth, ViewportWidth);
    public double CenterV => NormalizedCenter(OffsetY, RenderedHeight, ViewportHeight);

    /// <summary>
    /// The ONE matrix applied to the content: rotation, then scale, then
    /// pan/centering, in content pixels. Rebuilt wholesale on every change.
    /// </summary>
    public Matrix ContentMatrix
    {
        get
        {
            if (IsDegenerate)
            {
                return Matrix.Identity;
            }

            // The double modulo maps any integer, including negatives, to 0–3. Each matrix keeps
            // the turned image in the positive quadrant: quarter 1 sends (0,0) to (H,0) and (W,H)
            // to (0,W).
            var rotation = (((Quarter % 4) + 4) % 4) switch
            {
                1 => new Matrix(0, 1, -1, 0, ContentHeight, 0),
                2 => new Matrix(-1, 0, 0, -1, ContentWidth, ContentHeight),
                3 => new Matrix(0, -1, 1, 0, 0, ContentWidth),
                _ => Matrix.Identity,
            };

            // WPF Matrix.Scale and Translate append, so the order is rotate, then scale, then
            // translate. The offsets therefore stay in unscaled viewport pixels.
            rotation.Scale(Scale, Scale);
            rotation.Translate(OffsetX, OffsetY);
            return rotation;
        }
    }

    /// <summary>
    /// The standard opening of a study: fitted, at the zero orientation. A
    /// degenerate viewport yields an identity-scale viewport rather than NaN.
    /// </summary>
    public static ImageViewport Create(
        double contentWidth, double contentHeight,
        double viewportWidth, double viewportHeight)
    {
        // Fit replaces the placeholder scale of 1.0, but a degenerate viewport keeps it.
        return new ImageViewport(contentWidth, contentHeight, viewportWidth, viewportHeight, 0, 1.0, 0.0, 0.0)
            .Fit();
    }

    /// <summary>Fit: the whole image visible, contain-scaled and centred at the current orientation.</summary>
    public ImageViewport Fit()
    {
        if (IsDegenerate)
        {
            return this;
        }

        return (this with { Scale = FitScale }).Center();
    }

    /// <summary>
    /// 100% of the image pixel size, zoomed around the viewport centre.
    /// </summary>
    public ImageViewport Actual()
    {
        return ScaledTo(1.0, ViewportWidth / 2, ViewportHeight / 2);
    }

    /// <summary>
    /// Zooms by a multiplicative factor anchored at a viewport point, clamped
    /// to [MinScale, 8]. The content point under the anchor is held fixed
    /// across the scale change.
    /// </summary>
    public ImageViewport ZoomBy(double factor, double anchorX, double anchorY)
    {
        return ScaledTo(Scale * factor, anchorX, anchorY);
    }

    /// <summary>
    /// Sets an absolute scale, clamped to [MinScale, 8], anchored at a
    /// viewport point.
    /// </summary>
    public ImageViewport ScaledTo(double scale, double anchorX, double anchorY)
    {
        if (IsDegenerate)
        {
            return this;
        }

        // MinScale is never above 1, so the range always stays valid below MaxScale.
        var clamped = Math.Clamp(scale, MinScale, MaxScale);
        // An unchanged scale returns this exactly, so the existing pan is not re-clamped.
        if (Math.Abs(clamped - Scale) <= Epsilon)
        {
            return this;
        }

        // Content point currently under the anchor.
        double contentX = (anchorX - OffsetX) / Scale;
        double contentY = (anchorY - OffsetY) / Scale;

        // For example, anchor 400, offset 100 and scale 1 give content x 300. At scale 2 the
        // offset becomes 400 − 600 = −200, and content 300 is still under the anchor.
        var scaled = this with { Scale = clamped };
        scaled = scaled with
        {
            OffsetX = anchorX - (contentX * clamped),
            OffsetY = anchorY - (contentY * clamped),
        };
        // Clamp can override the anchor: an axis that now fits gets centred instead.
        return scaled.Clamp();
    }

    /// <summary>
    /// The viewport after dragging by a TOTAL pointer delta from a pan origin.
    /// The caller captures <paramref name="origin"/> at pointer-down; applying
    /// the pointer's accumulated displacement to that origin makes the
    /// result a pure function of the gesture.
    /// </summary>
    public static ImageViewport PannedFrom(ImageViewport origin, double totalDeltaX, double totalDeltaY)
    {
        if (origin.IsDegenerate)
        {
            return origin;
        }

        // Deltas are totals from the captured origin, not increments, so repeated moves never
        // accumulate rounding or clamping drift.
        return (origin with
                      {
                          OffsetX = origin.OffsetX + totalDeltaX,
                          OffsetY = origin.OffsetY + totalDeltaY,
                      })
            .Clamp();
    }

    /// <summary>
    /// Quarter-turns the image with its zoom ratio carried across, centred.
    /// </summary>
    public ImageViewport Rotated(int quarters)
    {
        if (IsDegenerate)
        {
            // The turn is still recorded while degenerate, so it is not lost once the layout gets
            // a size.
            return this with { Quarter = ((Quarter + quarters) % 4 + 4) % 4 };
        }

        // The ratio is read before turning, because FitScale depends on orientation.
        double ratio = ZoomRatio;
        var turned = this with { Quarter = ((Quarter + quarters) % 4 + 4) % 4 };
        turned = turned.WithZoomRatio(ratio);
        // Centring after the zoom discards any pan.
        return turned.Center();
    }

    /// <summary>
    /// Re-applies this viewport's zoom ratio and centred view onto a NEW
    /// viewport size, at the current orientation.
    /// </summary>
    public ImageViewport Resized(double viewportWidth, double viewportHeight)
    {
        if (viewportWidth <= Epsilon || viewportHeight <= Epsilon)
        {
            return this with { ViewportWidth = viewportWidth, ViewportHeight = viewportHeight };
        }

        // The ratio and centre are read before the resize, because all three depend on the old
        // viewport size.
        double ratio = ZoomRatio;
        double u = CenterU;
        double v = CenterV;

        var resized = this with { ViewportWidth = viewportWidth, ViewportHeight = viewportHeight };
        resized = resized.WithZoomRatio(ratio);
        return resized.CenteredOn(u, v);
    }

    /// <summary>
    /// The source viewport's zoom ratio and centred view applied onto this
    /// one's viewport dimensions and orientation.
    /// </summary>
    public ImageViewport SynchronizedWith(ImageViewport source)
    {
        // The zoom must come first, because CenteredOn uses the rendered size at the new scale.
        return IsDegenerate
            ? this
            : WithZoomRatio(source.ZoomRatio).CenteredOn(source.CenterU, source.CenterV);
    }

    private ImageViewport WithZoomRatio(double ratio)
    {
        // For example, a fit of 0.25 at ratio 2 gives scale 0.5, anchored at the viewport centre.
        return ScaledTo(FitScale * ratio, ViewportWidth / 2, ViewportHeight / 2);
    }

    private ImageViewport Center()
    {
        return CenteredOn(0.5, 0.5);
    }

    private ImageViewport CenteredOn(double u, double v)
    {
        if (IsDegenerate)
        {
            return this;
        }

        var centered = this with
        {
            OffsetX = (ViewportWidth / 2) - (u * RenderedWidth),
            OffsetY = (ViewportHeight / 2) - (v * RenderedHeight),
        };
        return centered.Clamp();
    }

    /// <summary>
    /// Centres an axis that fits, and keeps the image against the viewport
    /// edge on an axis that overflows — so the view never wanders off the
    /// content into blank backdrop.
    /// </summary>
    public ImageViewport Clamp()
    {
        if (IsDegenerate)
        {
            return this;
        }

        return this with
        {
            OffsetX = ClampAxis(OffsetX, RenderedWidth, ViewportWidth),
            OffsetY = ClampAxis(OffsetY, RenderedHeight, ViewportHeight),
        };
    }

    private static double ClampAxis(double offset, double rendered, double viewport)
    {
        // A fitting axis is centred: rendered 600 in viewport 800 gives offset 100. An overflowing
        // axis stays within [viewport − rendered, 0], so rendered 1200 in viewport 800 gives
        // [−400, 0].
        return rendered <= viewport
            ? (viewport - rendered) / 2
            : Math.Clamp(offset, viewport - rendered, 0);
    }

    private static double NormalizedCenter(double offset, double rendered, double viewport)
    {
        // For example, viewport 800, offset −200 and rendered 1200 give (400 + 200) / 1200 = 0.5.
        return rendered <= Epsilon ? 0.5 : (viewport / 2 - offset) / rendered;
    }
}
