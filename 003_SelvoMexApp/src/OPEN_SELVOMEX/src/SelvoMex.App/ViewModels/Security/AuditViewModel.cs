using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Context;
using SelvoMex.App.Services.Abstractions;
using SelvoMex.App.ViewModels;
using SelvoMex.Domain.Contracts.Security;
using Serilog;

namespace SelvoMex.App.ViewModels.Security;

public sealed record AuditRow(
    AuditEntryDto Source,
    string        OccurredAtText,
    string        UsernameText,
    string        Action,
    string        EntityType,
    string        EntityId,
    string        WorkstationText,
    bool          HasDetail);
