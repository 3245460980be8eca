/*
 * Shows two image canvases side by side, loading two records at once and keeping their viewports
 * in step. Each canvas raises ViewportChanged, and the handlers copy the changed viewport onto the
 * other canvas through Align. The _isSynchronizing flag stops the copy from echoing back.
 * OpenAsync cancels any earlier load, awaits both loads under one shared token and then aligns the
 * canvases. Close and Dispose cancel as well, and Dispose also removes the event handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SelvoMex.App.ViewModels.Common;
using SelvoMex.Domain.Contracts.Imaging;

namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Uporedni prikaz dva snimka. Dva nezavisna
/// <see cref="ImageCanvasViewModel"/>-a sa sinhronizovanim prikaznim prozorom.
/// </summary>
public sealed partial class ImageComparisonViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Token source for the load in progress. OpenAsync replaces it on each call, and CancelLoad
    /// sets it back to null.
    /// </summary>
    private CancellationTokenSource? _load;

    // Sprječava da usklađivanje reaguje na vlastite promjene.
    private bool _isSynchronizing;

    public ImageComparisonViewModel(ImageCanvasViewModel left, ImageCanvasViewModel right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        Left = left;
        Right = right;

        // These subscriptions keep the handlers attached to both canvases until Dispose removes
        // them.
        Left.ViewportChanged += OnLeftViewportChanged;
        Right.ViewportChanged += OnRightViewportChanged;
    }

    /// <summary>Lijevi snimak.</summary>
    public ImageCanvasViewModel Left { get; }
    /// <summary>Desni snimak.</summary>
    public ImageCanvasViewModel Right { get; }

    [ObservableProperty]
    private bool isOpen;

    [ObservableProperty]
    private bool isSynchronized = true;

    [ObservableProperty]
    private string? errorMessage;

    /// <summary>
    /// Otvori uporedni prikaz i učita oba snimka.
    /// </summary>
    public async Task OpenAsync(
        PatientImageRowDto first,
        PatientImageRowDto second,
        bool showDeleted)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        // The earlier load is cancelled before the new token is created, so only the newest pair
        // of loads runs with a live token.
        CancelLoad();
        _load = new CancellationTokenSource();

        ErrorMessage = null;
        IsOpen = true;
        IsBusy = true;

        try
        {
            var loads = new[]
            {
                Left.LoadAsync(first, showDeleted, _load.Token),
                Right.LoadAsync(second, showDeleted, _load.Token),
            };

            // Both loads run at the same time. If either throws anything other than cancellation,
            // the exception propagates after finally resets IsBusy, and no alignment runs.
            await Task.WhenAll(loads);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the call quietly and skips alignment. ErrorMessage stays null.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Novi snimci se učitavaju od nule: prethodno usklađivanje više ne važi.
        if (IsSynchronized)
        {
            Align(Left, Right);
        }
    }

    [RelayCommand]
    private void Close()
    {
        CancelLoad();
        Left.Clear();
        Right.Clear();
        IsOpen = false;
    }

    /// <summary>
    /// Zamijeni sadržaj dva okvira.
    /// </summary>
    [RelayCommand]
    private void Swap()
    {
        // Swapping when either side has no image does nothing.
        if (Left.Image is null || Right.Image is null)
        {
            return;
        }

        // Viewport changes raised during SwapWith reach Align, which sees the flag and returns, so
        // the swap is not interrupted by a sync.
        _isSynchronizing = true;
        try
        {
            Left.SwapWith(Right);
        }
        finally
        {
            _isSynchronizing = false;
        }
    }

    /// <summary>
    /// Uključivanje usklađivanja odmah poravna desni okvir prema lijevom.
    /// </summary>
    partial void OnIsSynchronizedChanged(bool value)
    {
        // Turning sync off leaves both viewports as they are. Turning it on copies the left
        // viewport onto the right.
        if (value)
        {
            Align(Left, Right);
        }
    }

    /* --- Sinhronizacija prikaznog prozora ------------------------------- */

    private void OnLeftViewportChanged(object? sender, EventArgs e)
    {
        Align(Left, Right);
    }

    private void OnRightViewportChanged(object? sender, EventArgs e)
    {
        Align(Right, Left);
    }

    private void Align(ImageCanvasViewModel from, ImageCanvasViewModel to)
    {
        // Example: a pan on Left calls Align(Left, Right). Right.SynchronizeWith then raises
        // Right.ViewportChanged, which calls Align(Right, Left). That call returns here because
        // _isSynchronizing is still true, so the two canvases do not loop.
        if (!IsSynchronized || _isSynchronizing || !from.HasImage || !to.HasImage)
        {
            return;
        }

        _isSynchronizing = true;
        try
        {
            to.SynchronizeWith(from.Viewport);
        }
        finally
        {
            _isSynchronizing = false;
        }
    }

    /// <summary>
    /// Can be called repeatedly: the null-conditional calls and the cleared field mean a second
    /// call does nothing.
    /// </summary>
    private void CancelLoad()
    {
        _load?.Cancel();
        _load?.Dispose();
        _load = null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Left.ViewportChanged -= OnLeftViewportChanged;
        Right.ViewportChanged -= OnRightViewportChanged;
        CancelLoad();
    }
}
