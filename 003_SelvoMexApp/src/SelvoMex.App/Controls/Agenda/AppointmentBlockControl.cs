/*
 * A restylable agenda block whose template binds to appointment data plus five read-only values
 * that the control derives itself. Changing ColorHex parses the string and sets a frozen solid
 * brush and a translucent tint of the same color. Changing StartAt rewrites the HH:mm time text.
 * Each render-size change reclassifies the block as compact, normal or detailed by height.
 * Selecting the block moves keyboard focus to it only when another block already has focus.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Controls.Agenda;

// Bloco de agendamento: um Control restilizavel. As propriedades publicas (ColorHex, Status,
// nomes/textos) fazem bind das telas; as dependentes (pinceis, tempo, limiares) sao computadas
// uma vez por mudanca ou por redimensionamento.
public class AppointmentBlockControl : Control, IAgendaLayoutItem
{
    /// <summary>
    /// This is the property default, but the initial brushes come from DefaultColor, because the
    /// change callback does not run for a default value.
    /// </summary>
    private const string DefaultColorHex = "#0D9488";
    /// <summary>
    /// Alpha 61 out of 255, so the tint is about 24% opaque over whatever lies behind the block.
    /// </summary>
    private const byte TintAlpha = 61;

    // Comprimentos aceitos: #RRGGBB e #AARRGGBB.
    private const int RgbLength = 7;
    private const int ArgbLength = 9;

    // Below CompactHeight the block is compact; at or above DetailedHeight it shows details.
    private const double CompactHeight = 48.0;
    private const double DetailedHeight = 76.0;

    private static readonly Color DefaultColor = Color.FromRgb(0x0D, 0x94, 0x88);
    /// <summary>
    /// These are the starting values of the read-only brush properties until ColorHex is first set.
    /// They are frozen, so one instance can be shared by every block.
    /// </summary>
    private static readonly SolidColorBrush DefaultBlockBrush = CreateBrush(DefaultColor);
    private static readonly SolidColorBrush DefaultTintBrush = CreateBrush(Tint(DefaultColor));

    public static readonly DependencyProperty ColumnKeyProperty =
        DependencyProperty.Register(
            nameof(ColumnKey),
            typeof(object),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Only StartAt has a change callback, and EndAt changes never touch TimeText. TimeText stays
    /// empty until StartAt receives a value other than default(DateTime), because assigning the
    /// default raises no change.
    /// </summary>
    public static readonly DependencyProperty StartAtProperty =
        DependencyProperty.Register(
            nameof(StartAt),
            typeof(DateTime),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(default(DateTime), OnStartAtChanged));

    public static readonly DependencyProperty EndAtProperty =
        DependencyProperty.Register(
            nameof(EndAt),
            typeof(DateTime),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(default(DateTime)));

    public static readonly DependencyProperty ColorHexProperty =
        DependencyProperty.Register(
            nameof(ColorHex),
            typeof(string),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(DefaultColorHex, OnColorHexChanged));

    /// <summary>
    /// Status is stored only; unlike ColorHex, it derives no other property in this class.
    /// </summary>
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(
            nameof(Status),
            typeof(AppointmentStatus),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(AppointmentStatus.Scheduled));

    public static readonly DependencyProperty StatusLabelProperty =
        DependencyProperty.Register(
            nameof(StatusLabel),
            typeof(string),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty PatientNameProperty =
        DependencyProperty.Register(
            nameof(PatientName),
            typeof(string),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty ReasonProperty =
        DependencyProperty.Register(
            nameof(Reason),
            typeof(string),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(string.Empty));

    public static readonly DependencyProperty HasTreatmentSessionProperty =
        DependencyProperty.Register(
            nameof(HasTreatmentSession),
            typeof(bool),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(false));

    // When the block becomes selected it takes keyboard focus, but only from another block.
    public static readonly DependencyProperty IsBlockSelectedProperty =
        DependencyProperty.Register(
            nameof(IsBlockSelected),
            typeof(bool),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(false, OnIsBlockSelectedChanged));

    /// <summary>
    /// Nothing in this class executes the command; it, its parameter and the tooltip exist only for
    /// the template to bind.
    /// </summary>
    public static readonly DependencyProperty TreatmentSessionCommandProperty =
        DependencyProperty.Register(
            nameof(TreatmentSessionCommand),
            typeof(ICommand),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty TreatmentSessionCommandParameterProperty =
        DependencyProperty.Register(
            nameof(TreatmentSessionCommandParameter),
            typeof(object),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty TreatmentSessionToolTipProperty =
        DependencyProperty.Register(
            nameof(TreatmentSessionToolTip),
            typeof(object),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(null));

    // Recomputed views of the color/time/size properties: read-only dependency properties updated
    // only when their source changes.
    private static readonly DependencyPropertyKey BlockBrushPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(BlockBrush),
            typeof(Brush),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(DefaultBlockBrush));

    private static readonly DependencyPropertyKey TintBrushPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(TintBrush),
            typeof(Brush),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(DefaultTintBrush));

    private static readonly DependencyPropertyKey TimeTextPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(TimeText),
            typeof(string),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(string.Empty));

    private static readonly DependencyPropertyKey IsCompactPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsCompact),
            typeof(bool),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(false));

    private static readonly DependencyPropertyKey IsDetailedPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsDetailed),
            typeof(bool),
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty BlockBrushProperty = BlockBrushPropertyKey.DependencyProperty;

    public static readonly DependencyProperty TintBrushProperty = TintBrushPropertyKey.DependencyProperty;

    public static readonly DependencyProperty TimeTextProperty = TimeTextPropertyKey.DependencyProperty;

    public static readonly DependencyProperty IsCompactProperty = IsCompactPropertyKey.DependencyProperty;

    public static readonly DependencyProperty IsDetailedProperty = IsDetailedPropertyKey.DependencyProperty;

    static AppointmentBlockControl()
    {
        // Points the default-style lookup at this type, so a theme style keyed by
        // AppointmentBlockControl supplies the template.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(AppointmentBlockControl),
            new FrameworkPropertyMetadata(typeof(AppointmentBlockControl)));
    }

    public object? ColumnKey
    {
        get => GetValue(ColumnKeyProperty);
        set => SetValue(ColumnKeyProperty, value);
    }

    public DateTime StartAt
    {
        get => (DateTime)GetValue(StartAtProperty);
        set => SetValue(StartAtProperty, value);
    }

    public DateTime EndAt
    {
        get => (DateTime)GetValue(EndAtProperty);
        set => SetValue(EndAtProperty, value);
    }

    public string ColorHex
    {
        get => (string)GetValue(ColorHexProperty);
        set => SetValue(ColorHexProperty, value);
    }

    public AppointmentStatus Status
    {
        get => (AppointmentStatus)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public string StatusLabel
    {
        get => (string)GetValue(StatusLabelProperty);
        set => SetValue(StatusLabelProperty, value);
    }

    public string PatientName
    {
        get => (string)GetValue(PatientNameProperty);
        set => SetValue(PatientNameProperty, value);
    }

    public string Reason
    {
        get => (string)GetValue(ReasonProperty);
        set => SetValue(ReasonProperty, value);
    }

    public bool HasTreatmentSession
    {
        get => (bool)GetValue(HasTreatmentSessionProperty);
        set => SetValue(HasTreatmentSessionProperty, value);
    }

    public bool IsBlockSelected
    {
        get => (bool)GetValue(IsBlockSelectedProperty);
        set => SetValue(IsBlockSelectedProperty, value);
    }

    public ICommand? TreatmentSessionCommand
    {
        get => (ICommand?)GetValue(TreatmentSessionCommandProperty);
        set => SetValue(TreatmentSessionCommandProperty, value);
    }

    public object? TreatmentSessionCommandParameter
    {
        get => GetValue(TreatmentSessionCommandParameterProperty);
        set => SetValue(TreatmentSessionCommandParameterProperty, value);
    }

    public object? TreatmentSessionToolTip
    {
        get => GetValue(TreatmentSessionToolTipProperty);
        set => SetValue(TreatmentSessionToolTipProperty, value);
    }

    /// <summary>
    /// The derived properties have no public setters; only the change callbacks and
    /// OnRenderSizeChanged write them through the private keys.
    /// </summary>
    public Brush BlockBrush => (Brush)GetValue(BlockBrushProperty);

    public Brush TintBrush => (Brush)GetValue(TintBrushProperty);

    public string TimeText => (string)GetValue(TimeTextProperty);

    public bool IsCompact => (bool)GetValue(IsCompactProperty);

    public bool IsDetailed => (bool)GetValue(IsDetailedProperty);

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        ArgumentNullException.ThrowIfNull(sizeInfo);
        base.OnRenderSizeChanged(sizeInfo);

        // Example: a height of 40 sets IsCompact only, 60 sets neither flag, and 76 or more sets
        // IsDetailed only. Because 48 is less than 76, the two flags are never both true.
        var height = sizeInfo.NewSize.Height;
        SetValue(IsCompactPropertyKey, height < CompactHeight);
        SetValue(IsDetailedPropertyKey, height >= DetailedHeight);
    }

    // Returns null for absent or malformed values; callers fall back to the default teal.
    internal static Color? TryParseColor(string? hex)
    {
        // && binds tighter than ||, so anything other than a '#' followed by 7 or 9 characters in
        // total is rejected before parsing. For example, "#112233" and "#80112233" pass, while
        // "112233", "#123" and null return null.
        if (string.IsNullOrEmpty(hex) || hex[0] != '#' || hex.Length != RgbLength && hex.Length != ArgbLength)
            return null;

        var digits = hex.AsSpan(1);
        var hasAlpha = hex.Length == ArgbLength;
        // Three channels for #RRGGBB and four for #AARRGGBB, each taken from two hex digits of the
        // text after '#'.
        Span<byte> channels = stackalloc byte[hasAlpha ? 4 : 3];
        for (var i = 0; i < channels.Length; i++)
        {
            // A single pair that is not hex, such as "G1", fails the whole parse instead of
            // producing a partial color.
            if (!byte.TryParse(
                    digits.Slice(i * 2, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture,
                    out var channel))
                return null;

            channels[i] = channel;
        }

        // In the 9-character form the first pair is alpha, so "#80112233" gives A=0x80, R=0x11,
        // G=0x22, B=0x33.
        return hasAlpha
            ? Color.FromArgb(channels[0], channels[1], channels[2], channels[3])
            : Color.FromRgb(channels[0], channels[1], channels[2]);
    }

    private static void OnColorHexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AppointmentBlockControl block)
            return;

        // A malformed value replaces any earlier valid color instead of keeping it, so a bad
        // string resets the block to the default color.
        var color = TryParseColor(e.NewValue as string) ?? DefaultColor;
        // New frozen brushes are created on every change rather than modifying the shared default
        // brushes, which are frozen and cannot be changed.
        block.SetValue(BlockBrushPropertyKey, CreateBrush(color));
        block.SetValue(TintBrushPropertyKey, CreateBrush(Tint(color)));
    }

    private static void OnStartAtChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AppointmentBlockControl block || e.NewValue is not DateTime start)
            return;

        // Invariant culture with the 24-hour HH pattern gives, for example, 14:05 for 2:05 PM on
        // any machine. Only the hour and minute are kept.
        block.SetValue(TimeTextPropertyKey, start.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    private static void OnIsBlockSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Deselection does nothing, so keyboard focus stays wherever it was.
        if (d is not AppointmentBlockControl block || e.NewValue is not true)
            return;

        // On selection, take keyboard focus only when another block holds it, never from an editor.
        if (Keyboard.FocusedElement is AppointmentBlockControl)
            block.Focus();
    }

    /// <summary>
    /// Keeps the RGB values and replaces the alpha, including any alpha given in #AARRGGBB; for
    /// example, an alpha of 0x80 becomes 61.
    /// </summary>
    private static Color Tint(Color color) => Color.FromArgb(TintAlpha, color.R, color.G, color.B);

    private static SolidColorBrush CreateBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable and usable from other threads, and lets WPF skip
        // change tracking for it.
        brush.Freeze();
        return brush;
    }
}
