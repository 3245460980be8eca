/*
 * Pairs one source audit entry with its values already formatted as display strings, plus a flag
 * recording whether the entry has detail to show.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.ViewModels;
using SelvoMex.Domain.Contracts.Security;
using Serilog;

namespace SelvoMex.App.ViewModels.Security;

public sealed record AuditRow(
    AuditEntryDto Source,
    string        DisplayedOccurredAt,
    string        DisplayedUsername,
    string        DisplayedAction,
    string        DisplayedEntityType,
    string        DisplayedEntityId,
    string        DisplayedWorkstation,
    bool          HasDetail);
