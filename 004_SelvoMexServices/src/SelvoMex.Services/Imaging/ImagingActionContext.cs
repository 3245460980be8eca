using System;
using System.Linq;

using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Imaging;

/// <summary>
/// Represents the contextual information for an action performed within the imaging workflow, including user identification, role, and workstation details.
/// </summary>
/// <param name="UserId">The unique identifier of the user performing the action.</param>
/// <param name="Role">The role of the user performing the action.</param>
/// <param name="WorkstationId">The unique identifier of the workstation from which the action is performed.</param>
public sealed record ImagingActionContext(int UserId, UserRole Role, Guid WorkstationId);
