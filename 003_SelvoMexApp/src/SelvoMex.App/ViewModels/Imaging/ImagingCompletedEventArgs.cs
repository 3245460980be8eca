namespace SelvoMex.App.ViewModels.Imaging;

/// <summary>
/// Carries the outcome of one imaging commit up to whichever surface hosts
/// the window.
/// </summary>
/// <param name="RemovedImageId">
/// The image that was discarded, or <c>null</c> when nothing was discarded.
/// </param>
public sealed class ImagingCompletedEventArgs(int? removedImageId) : EventArgs
{
    /// <summary>Gets the event args for an event that discarded nothing.</summary>
    public static ImagingCompletedEventArgs None { get; } = new(removedImageId: null);

    /// <summary>Gets the discarded image, or <c>null</c> when nothing was discarded.</summary>
    public int? RemovedImageId { get; } = removedImageId;
}
