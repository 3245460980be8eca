using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Sms;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Sms;

/// <summary>
/// One status facet of the outbox journal — a selectable filter chip that may
/// also carry a count. <see cref="Status"/> is <c>null</c> for the "All" chip,
/// which clears the status filter. Counts come from the journal's status tally.
/// </summary>
public sealed partial class SmsStatusChip : ObservableObject
{
    /// <summary>
    /// Private because the chip set is fixed and built only by CreateDefaults.
    /// </summary>
    private SmsStatusChip(string label, SmsStatus? status, bool showsCount)
    {
        Label = label;
        Status = status;
        ShowsCount = showsCount;
    }

    /// <summary>Localized, human-readable chip text.</summary>
    public string Label { get; }

    /// <summary>The status this chip filters on; <c>null</c> is the "All" chip.</summary>
    public SmsStatus? Status { get; }

    /// <summary>
    /// True when the chip carries a count. The "All" chip spans every status
    /// and never shows one; counting it would double-count across the other
    /// chips.
    /// </summary>
    public bool ShowsCount { get; }

    /// <summary>
    /// Observable so the view can restyle chips as the selection moves between them.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    /// <summary>
    /// HasCount is computed from Count, so its change is raised too; without this the pill would
    /// not appear or vanish on refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCount))]
    private int count;

    /// <summary>True when the chip should display a numeric pill next to its label.</summary>
    public bool HasCount => ShowsCount && Count > 0;

    /// <summary>The fixed chip set shown above the journal table.</summary>
    public static IReadOnlyList<SmsStatusChip> CreateDefaults(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // List order is display order; All comes first and starts selected, meaning no status
        // filter.
        return
        [
            new(localization.GetString("Sms_Filter_All"), status: null, showsCount: false) { IsSelected = true },
            new(SmsText.FormatStatus(localization, SmsStatus.Queued), SmsStatus.Queued, showsCount: true),
            new(SmsText.FormatStatus(localization, SmsStatus.Sent), SmsStatus.Sent, showsCount: false),
            new(SmsText.FormatStatus(localization, SmsStatus.Failed), SmsStatus.Failed, showsCount: true),
            new(SmsText.FormatStatus(localization, SmsStatus.Cancelled), SmsStatus.Cancelled, showsCount: true)
        ];
    }

    /// <summary>
    /// Refreshes <see cref="Count"/> from the status tally of a freshly loaded
    /// journal page. Counts are independent of the selected status, so there's
    /// no need to fetch them per chip.
    /// </summary>
    public void UpdateCount(SmsJournalDto journal)
    {
        ArgumentNullException.ThrowIfNull(journal);
        // The All chip has a null status and falls to zero. Sent still receives its tally, but
        // ShowsCount keeps its pill hidden.
        Count = Status switch
        {
            SmsStatus.Queued => journal.QueuedCount,
            SmsStatus.Sent => journal.SentCount,
            SmsStatus.Failed => journal.FailedCount,
            SmsStatus.Cancelled => journal.CancelledCount,
            _ => 0
        };
    }
}
