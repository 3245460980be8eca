/*
 * Immutable list result whose badge count is a separate value, not derived from Items.
 */
using System.Collections.Generic;

namespace SelvoMex.Domain.Contracts.Reminders;

public sealed record NotificationListDto(IReadOnlyList<NotificationDto> Items, int BadgeCount);
