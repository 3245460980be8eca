namespace SelvoMex.App.Services.Navigation;

/// <summary>Lets reminder rows (which carry a LinkedEntityType/Id) open the right menu.</summary>
public interface IReminderNavigationService
{
    /// <summary>True when the linked entity type maps to a menu this app can open.</summary>
    bool CanNavigateTo(string linkedEntityType);

    /// <summary>Opens the linked entity's menu according to its type and id.</summary>
    void ShowLinkedEntity(string linkedEntityType, int? linkedEntityId);

    /// <summary>Opens the reminders menu directly.</summary>
    void ShowReminders();
}
