namespace SelvoMex.App.Services.Navigation;

/// <summary>
/// In-app navigation entry point for the «Décalage d'une fabrication» reminder row (ReminderService.cs:138-158), which
/// carries <c>LinkedEntityType = "WorkOrder"</c>, and for any other input request addressed to the
/// Laboratoires menu. Mirrors <c>IRevenueOperationNavigationService</c> exactly: a standard request
/// service, pending number slot, one-shot consumption, re-entering the menu lands on the plain list.
/// </summary>
public interface IWorkOrderNavigationService
{
    // §22 amendement — acheminement profond d'une note. Mêmes règles que
    // IReceiptNavigationService.PendingCardNumber : entrée standard du menu accueilli, conservée tant
    // que le menu hôte n'existe pas, consommée au premier accueil réussi, identité DB in fine.
    /// <summary>Pending global number awaiting delivery into the menu. Read by the view model at load; never destructive.</summary>
    string? PendingNumber { get; }

    /// <summary>
    /// Requests that the Laboratoires menu open the work order whose global number is
    /// <paramref name="number"/>.
    /// </summary>
    void ShowWorkOrder(string number);

    /// <summary>
    /// One-shot identity consumption: returns the number and clears it, so re-entering the menu
    /// from the reminders list lands on the plain work-order list rather than the remembered
    /// editor. Same semantics as <c>IReceiptNavigationService.ConsumePendingCardNumber</c> and
    /// <c>IPrescriptionNavigationService.PendingRequest</c>.
    /// </summary>
    string? ConsumePendingNumber();
}
