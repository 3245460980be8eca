/*
 * Lets XAML bind a command that receives dropped file paths, and exposes a read-only IsDragOver
 * flag for styling the drop target. Setting DropCommand wires the drag events and AllowDrop. Drag
 * enter and drag over decide acceptance and set the flag, leave clears it, and drop clears it and
 * runs the command with the surviving paths. TryGetFiles is the one filter used by both the
 * preview and the drop.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SelvoMex.App.Behaviors;

public static class FileDropBehavior
{
    /// <summary>
    /// Registered as "DropCommand": nameof yields "DropCommandProperty" and the suffix is stripped.
    /// </summary>
    public static readonly DependencyProperty DropCommandProperty =
        DependencyProperty.RegisterAttached(
            nameof(DropCommandProperty).Replace("Property", ""),
            typeof(ICommand),
            typeof(FileDropBehavior),
            new PropertyMetadata(null, OnDropCommandChanged));

    /// <summary>
    /// The key stays private, so only this class can write IsDragOver; views read it through the
    /// public property below.
    /// </summary>
    private static readonly DependencyPropertyKey IsDragOverPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            nameof(IsDragOverProperty).Replace("Property", ""),
            typeof(bool),
            typeof(FileDropBehavior),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsDragOverProperty = IsDragOverPropertyKey.DependencyProperty;

    public static ICommand? GetDropCommand(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (ICommand?)element.GetValue(DropCommandProperty);
    }

    public static void SetDropCommand(FrameworkElement element, ICommand? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(DropCommandProperty, value);
    }

    public static bool GetIsDragOver(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (bool)element.GetValue(IsDragOverProperty);
    }

    private static void OnDropCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
            return;

        // Handlers are removed first, so replacing one command with another never leaves a second
        // set of subscriptions; the flag is reset in case a drag was under way.
        element.DragEnter -= OnDragOver;
        element.DragOver -= OnDragOver;
        element.DragLeave -= OnDragLeave;
        element.Drop -= OnDrop;
        element.SetValue(IsDragOverPropertyKey, false);

        var hasCommand = e.NewValue is ICommand;
        // A null or non-command value also turns off AllowDrop, so the element stops being a drop
        // target at all.
        element.AllowDrop = hasCommand;

        if (!hasCommand)
            return;

        element.DragEnter += OnDragOver;
        element.DragOver += OnDragOver;
        element.DragLeave += OnDragLeave;
        element.Drop += OnDrop;
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        var element = (FrameworkElement)sender;
        // A drag is accepted only if at least one existing file is carried and the command can
        // run; CanExecute gets null here, while the drop below passes the path list.
        var accepted = TryGetFiles(e, out _) && GetDropCommand(element)?.CanExecute(null) == true;
        e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        element.SetValue(IsDragOverPropertyKey, accepted);
    }

    private static void OnDragLeave(object sender, DragEventArgs e)
    {
        ((FrameworkElement)sender).SetValue(IsDragOverPropertyKey, false);
    }

    private static void OnDrop(object sender, DragEventArgs e)
    {
        var element = (FrameworkElement)sender;
        element.SetValue(IsDragOverPropertyKey, false);
        e.Handled = true;

        if (!TryGetFiles(e, out var paths))
            return;

        var command = GetDropCommand(element);
        if (command is not null && command.CanExecute(paths))
            command.Execute(paths);
    }

    private static bool TryGetFiles(DragEventArgs e, out IReadOnlyList<string> paths)
    {
        paths = [];

        if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
            return false;

        // Paths for which File.Exists is false, such as folders or missing files, are removed:
        // from ["a.txt", "Photos"] with Photos a folder, paths becomes ["a.txt"] and the result is
        // true; if nothing remains the result is false.
        var existing = dropped.Where(File.Exists).ToList();
        paths = existing;
        return existing.Count > 0;
    }
}
