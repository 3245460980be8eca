using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SelvoMex.App.Controls.Agenda;

/// <summary>
/// Control de cuadrícula estilo agenda horaria.
///
/// Renderiza una columna por recurso (<see cref="Columns"/>), columna de horas a la izquierda y bloques de evento
/// posicionados en coordenadas horarias. Pensado para la agenda por sillones (N columnas), pero genérico: no sabe
/// nada de pacientes, doctores ni la BD.
///
/// <para><b>Uso</b>:</para>
/// <code><![CDATA[
/// <controls:AgendaGridControl
///     ItemsSource="{Binding Events}"
///     Columns="{Binding Seats}"
///     StartHour="8" EndHour="20" SlotMinutes="15" SlotHeight="36"
///     SelectedItem="{Binding Selected, Mode=TwoWay}"
///     CurrentTime="{Binding NowTime}"
///     CreateAtSlotCommand="{Binding CreateCommand}"
///     MoveCommand="{Binding MoveCommand}"
///     ResizeCommand="{Binding ResizeCommand}"
///     OpenCommand="{Binding OpenCommand}" />
/// ]]></code>
///
/// <para><b>Comportamiento</b>: clic en celda vacía → <see cref="CreateAtSlotCommand"/>; doble clic en un bloque →
/// <see cref="OpenCommand"/>; arrastrar un bloque lo mueve y arrastrar su borde inferior lo redimensiona
/// → <see cref="MoveCommand"/> / <see cref="ResizeCommand"/> con <see cref="AgendaMoveRequest"/> /
/// <see cref="AgendaResizeRequest"/>. Los solapes del mismo sillón se disponen en carriles. Las flechas navegan
/// entre bloques, Enter abre el bloque seleccionado y Esc cancela el gesto en curso.</para>
/// </summary>
public class AgendaGridControl : ItemsControl
{
    /// <summary>Hora de inicio de la cuadrícula (acotada al día: 0-23).</summary>
    public static readonly DependencyProperty StartHourProperty =
        DependencyProperty.Register(nameof(StartHour), typeof(int), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata(AgendaLayout.DefaultStartHour));

    /// <summary>Hora de fin de la cuadrícula (acotada al día: hasta 24).</summary>
    public static readonly DependencyProperty EndHourProperty =
        DependencyProperty.Register(nameof(EndHour), typeof(int), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata(AgendaLayout.DefaultEndHour));

    /// <summary>Minutos por slot (mínimo 5).</summary>
    public static readonly DependencyProperty SlotMinutesProperty =
        DependencyProperty.Register(nameof(SlotMinutes), typeof(int), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata(AgendaLayout.DefaultSlotMinutes));

    /// <summary>Altura en píxeles de cada slot de tiempo.</summary>
    public static readonly DependencyProperty SlotHeightProperty =
        DependencyProperty.Register(nameof(SlotHeight), typeof(double), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata(AgendaLayout.DefaultSlotHeight));

    /// <summary>Altura de la franja superior con los nombres de columna.</summary>
    public static readonly DependencyProperty HeaderHeightProperty =
        DependencyProperty.Register(nameof(HeaderHeight), typeof(double), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata(AgendaLayout.DefaultHeaderHeight));

    /// <summary>Orígenes de datos de las columnas (un elemento por recurso), una columna por elemento.</summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(IEnumerable), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Evento seleccionado; fuente de verdad de la selección del padre.</summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata(default(object), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedItemChanged));

    /// <summary>Hora actual a resaltar en la cuadrícula; null oculta el marcador.</summary>
    public static readonly DependencyProperty CurrentTimeProperty =
        DependencyProperty.Register(nameof(CurrentTime), typeof(TimeSpan?), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Comando disparado con la celda pulsada en un área vacía (<see cref="AgendaSlot"/>).</summary>
    public static readonly DependencyProperty CreateAtSlotCommandProperty =
        DependencyProperty.Register(nameof(CreateAtSlotCommand), typeof(ICommand), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Comando disparado al soltar un bloque arrastrado (<see cref="AgendaMoveRequest"/>).</summary>
    public static readonly DependencyProperty MoveCommandProperty =
        DependencyProperty.Register(nameof(MoveCommand), typeof(ICommand), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Comando disparado al redimensionar un bloque por su borde (<see cref="AgendaResizeRequest"/>).</summary>
    public static readonly DependencyProperty ResizeCommandProperty =
        DependencyProperty.Register(nameof(ResizeCommand), typeof(ICommand), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Comando disparado al hacer doble clic en un bloque para abrirlo.</summary>
    public static readonly DependencyProperty OpenCommandProperty =
        DependencyProperty.Register(nameof(OpenCommand), typeof(ICommand), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Pincel de separadores verticales entre columnas.</summary>
    public static readonly DependencyProperty SeparatorBrushProperty =
        DependencyProperty.Register(nameof(SeparatorBrush), typeof(Brush), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Pincel de la rejilla horizontal de la área de contenido.</summary>
    public static readonly DependencyProperty GridLineBrushProperty =
        DependencyProperty.Register(nameof(GridLineBrush), typeof(Brush), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Pincel del texto de la columna de horas.</summary>
    public static readonly DependencyProperty HourBrushProperty =
        DependencyProperty.Register(nameof(HourBrush), typeof(Brush), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Pincel de fondo de la franja de cabecera.</summary>
    public static readonly DependencyProperty HeaderBackgroundProperty =
        DependencyProperty.Register(nameof(HeaderBackground), typeof(Brush), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Pincel del texto de la franja de cabecera.</summary>
    public static readonly DependencyProperty HeaderForegroundProperty =
        DependencyProperty.Register(nameof(HeaderForeground), typeof(Brush), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>Pincel de la línea de la hora actual.</summary>
    public static readonly DependencyProperty CurrentTimeBrushProperty =
        DependencyProperty.Register(nameof(CurrentTimeBrush), typeof(Brush), typeof(AgendaGridControl),
            new FrameworkPropertyMetadata());

    /// <summary>
    /// Set only through AttachCanvas/DetachCanvas. It stays null until a canvas registers, so every
    /// use below checks for null, and arrow navigation does nothing without it.
    /// </summary>
    private AgendaCanvas? _canvas;

    static AgendaGridControl()
    {
        // Points the default style key at this type so the theme style keyed on AgendaGridControl
        // supplies the template. Without it the plain ItemsControl style would apply instead.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(AgendaGridControl),
            new FrameworkPropertyMetadata(typeof(AgendaGridControl)));
    }

    /// <summary>Hora de inicio (acotada al día).</summary>
    public int StartHour
    {
        get => (int)GetValue(StartHourProperty);
        set => SetValue(StartHourProperty, value);
    }

    /// <summary>Hora de fin (acotada al día).</summary>
    public int EndHour
    {
        get => (int)GetValue(EndHourProperty);
        set => SetValue(EndHourProperty, value);
    }

    /// <summary>Minutos por slot (mínimo 5).</summary>
    public int SlotMinutes
    {
        get => (int)GetValue(SlotMinutesProperty);
        set => SetValue(SlotMinutesProperty, value);
    }

    /// <summary>Altura en píxeles de cada slot.</summary>
    public double SlotHeight
    {
        get => (double)GetValue(SlotHeightProperty);
        set => SetValue(SlotHeightProperty, value);
    }

    /// <summary>Altura de la franja de cabecera.</summary>
    public double HeaderHeight
    {
        get => (double)GetValue(HeaderHeightProperty);
        set => SetValue(HeaderHeightProperty, value);
    }

    /// <summary>Orígenes de datos de las columnas (un elemento por recurso).</summary>
    public IEnumerable? Columns
    {
        get => (IEnumerable?)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>Evento seleccionado; fuente de verdad de la selección del padre.</summary>
    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>Hora actual a resaltar; null oculta el marcador.</summary>
    public TimeSpan? CurrentTime
    {
        get => (TimeSpan?)GetValue(CurrentTimeProperty);
        set => SetValue(CurrentTimeProperty, value);
    }

    /// <summary>Comando disparado con la celda pulsada en un área vacía.</summary>
    public ICommand? CreateAtSlotCommand
    {
        get => (ICommand?)GetValue(CreateAtSlotCommandProperty);
        set => SetValue(CreateAtSlotCommandProperty, value);
    }

    /// <summary>Comando disparado al soltar un bloque arrastrado.</summary>
    public ICommand? MoveCommand
    {
        get => (ICommand?)GetValue(MoveCommandProperty);
        set => SetValue(MoveCommandProperty, value);
    }

    /// <summary>Comando disparado al redimensionar un bloque por su borde.</summary>
    public ICommand? ResizeCommand
    {
        get => (ICommand?)GetValue(ResizeCommandProperty);
        set => SetValue(ResizeCommandProperty, value);
    }

    /// <summary>Comando disparado al abrir un bloque (doble clic).</summary>
    public ICommand? OpenCommand
    {
        get => (ICommand?)GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    /// <summary>Pincel de separadores verticales entre columnas.</summary>
    public Brush? SeparatorBrush
    {
        get => (Brush?)GetValue(SeparatorBrushProperty);
        set => SetValue(SeparatorBrushProperty, value);
    }

    /// <summary>Pincel de la rejilla horizontal interior.</summary>
    public Brush? GridLineBrush
    {
        get => (Brush?)GetValue(GridLineBrushProperty);
        set => SetValue(GridLineBrushProperty, value);
    }

    /// <summary>Pincel del texto de la columna de horas.</summary>
    public Brush? HourBrush
    {
        get => (Brush?)GetValue(HourBrushProperty);
        set => SetValue(HourBrushProperty, value);
    }

    /// <summary>Pincel de fondo de la franja de cabecera.</summary>
    public Brush? HeaderBackground
    {
        get => (Brush?)GetValue(HeaderBackgroundProperty);
        set => SetValue(HeaderBackgroundProperty, value);
    }

    /// <summary>Pincel del texto de la franja de cabecera.</summary>
    public Brush? HeaderForeground
    {
        get => (Brush?)GetValue(HeaderForegroundProperty);
        set => SetValue(HeaderForegroundProperty, value);
    }

    /// <summary>Pincel de la línea de la hora actual.</summary>
    public Brush? CurrentTimeBrush
    {
        get => (Brush?)GetValue(CurrentTimeBrushProperty);
        set => SetValue(CurrentTimeBrushProperty, value);
    }

    /// <summary>
    /// Intercepta el teclado: Esc cancela el gesto en curso, Enter abre el bloque seleccionado y ↑/↓/←/→ mueven la
    /// selección entre bloques, siguiendo el eje de tiempo (arriba/abajo) y el de columnas (izquierda/derecha).
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        base.OnPreviewKeyDown(e);

        // Escape is tested before the selection check so a drag or resize can be cancelled with
        // nothing selected. It is left unhandled so the key still travels along the route to other
        // handlers.
        if (e.Key == Key.Escape)
        {
            _canvas?.CancelGesture();
            return;
        }

        object? current = SelectedItem;
        // With no selection, Enter and the arrows stay unhandled and keep their default behaviour.
        if (current is null)
        {
            return;
        }

        // Marked handled even when OpenCommand is missing or refuses, so Enter never falls through
        // to another control while a block is selected.
        if (e.Key == Key.Enter)
        {
            RequestOpen(current);
            e.Handled = true;
            return;
        }

        // Under right-to-left layout the columns are mirrored, so the left arrow goes to the next
        // column and the right arrow to the previous one. Up and down follow the time axis in both
        // layouts.
        bool rtl = FlowDirection == FlowDirection.RightToLeft;
        AgendaNavigationDirection? direction = e.Key switch
        {
            Key.Up => AgendaNavigationDirection.Earlier,
            Key.Down => AgendaNavigationDirection.Later,
            Key.Left => rtl ? AgendaNavigationDirection.NextColumn : AgendaNavigationDirection.PreviousColumn,
            Key.Right => rtl ? AgendaNavigationDirection.PreviousColumn : AgendaNavigationDirection.NextColumn,
            _ => null,
        };

        // Other keys, and arrows before a canvas has attached, return unhandled.
        if (direction is not { } navigation || _canvas is not { } canvas)
        {
            return;
        }

        // The canvas receives a logical direction, with the right-to-left mapping already applied
        // here.
        object? neighbour = canvas.GetNeighbour(current, navigation);
        if (neighbour is not null)
        {
            // Goes through the dependency property, so OnSelectedItemChanged refreshes the canvas
            // highlight and the two-way binding pushes the choice to the parent.
            SelectedItem = neighbour;
            canvas.BringItemIntoView(neighbour);
        }

        // Handled even when there is no neighbour at the edge of the grid, so the arrow is
        // swallowed instead of travelling on.
        e.Handled = true;
    }

    internal void AttachCanvas(AgendaCanvas canvas)
    {
        _canvas = canvas;
        // The selection may have been set before this canvas existed. Syncing here shows it at
        // once instead of waiting for the next change.
        canvas.RefreshSelection(SelectedItem);
    }

    internal void DetachCanvas(AgendaCanvas canvas)
    {
        // Clears only when the detaching canvas is the current one. If a new canvas attached
        // first, a late detach from the old one must not drop the new reference.
        if (ReferenceEquals(_canvas, canvas))
        {
            _canvas = null;
        }
    }

    /// <summary>
    /// Entry points for the canvas. Each forwards its gesture payload as the command parameter:
    /// AgendaSlot, AgendaMoveRequest, AgendaResizeRequest or the item itself.
    /// </summary>
    internal void RequestCreateAtSlot(AgendaSlot slot) => Execute(CreateAtSlotCommand, slot);

    internal void RequestMove(AgendaMoveRequest request) => Execute(MoveCommand, request);

    internal void RequestResize(AgendaResizeRequest request) => Execute(ResizeCommand, request);

    internal void RequestOpen(object item) => Execute(OpenCommand, item);

    private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AgendaGridControl grid)
        {
            // With no canvas there is nothing to repaint; AttachCanvas applies the current
            // selection when one arrives.
            grid._canvas?.RefreshSelection(e.NewValue);
        }
    }

    /// <summary>
    /// A null command or a false CanExecute drops the request silently. These methods return
    /// nothing, so the caller cannot tell a refused gesture from an executed one.
    /// </summary>
    private static void Execute(ICommand? command, object? parameter)
    {
        if (command is not null && command.CanExecute(parameter))
        {
            command.Execute(parameter);
        }
    }
}
