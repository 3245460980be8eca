/*
 * Defines the caller details passed into report actions: user, role and workstation.
 */
using SelvoMex.Data;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;
using System.Text.Json;

namespace SelvoMex.Services.Reports;

public sealed record ReportActionContext(
    int UserId,
    UserRole Role,
    Guid WorkstationId);
