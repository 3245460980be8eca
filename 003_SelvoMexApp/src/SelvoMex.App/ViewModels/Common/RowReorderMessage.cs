using CommunityToolkit.Mvvm.Messaging.Messages;

namespace SelvoMex.App.ViewModels.Common;

/// <summary>
/// Request to move a row: carries the item being moved and the target insertion index
/// in the source collection.
/// </summary>
public sealed record RowReorderRequest(object Item, int InsertIndex);
