using SelvoMex.App.ViewModels.Common;
using SelvoMex.App.ViewModels.Payments;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>
/// The secretary's accounting page (proposal 7 §3.1). The child ViewModels are singletons owned by
/// the container, so their state survives navigation.
/// </summary>
public sealed class RevenuesPageViewModel : ViewModelBase
{
    public RevenuesPageViewModel(DebtorsViewModel debtors, RevenueJournalViewModel journal)
    {
        Debtors = debtors;
        Journal = journal;
    }

    public DebtorsViewModel Debtors { get; }
    public RevenueJournalViewModel Journal { get; }

    /// <summary>
    /// Both children load concurrently. WhenAll waits for both even when one faults, and the
    /// returned task carries that failure.
    /// </summary>
    public override Task OnNavigatedToAsync() => Task.WhenAll(Debtors.OnNavigatedToAsync(), Journal.OnNavigatedToAsync());

    /// <summary>
    /// Both children are left together, with the same failure behaviour as on arrival.
    /// </summary>
    public override Task OnNavigatedFromAsync() => Task.WhenAll(Debtors.OnNavigatedFromAsync(), Journal.OnNavigatedFromAsync());
}
