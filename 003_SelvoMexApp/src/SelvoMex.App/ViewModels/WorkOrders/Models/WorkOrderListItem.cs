using CommunityToolkit.Mvvm.ComponentModel;

namespace SelvoMex.App.ViewModels.WorkOrders;

public sealed partial class WorkOrderListItem : ObservableObject
{
}
