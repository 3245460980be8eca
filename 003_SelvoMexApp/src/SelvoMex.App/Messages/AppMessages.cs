using CommunityToolkit.Mvvm.Messaging.Messages;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.Messages;

/// <summary>Asks for the SMS compose dialog for a patient, optionally with a template.</summary>
public sealed record ComposeSmsMessage(int PatientId, string? TemplateCode = null);

/// <summary>
/// Posted after a consultation has been persisted (new or update).
/// </summary>
public sealed record ConsultationSavedMessage(int PatientId, int ConsultationId);

/// <summary>Broadcast so the dashboard can switch view.</summary>
public sealed record DashboardNavigationMessage(DashboardTarget Target);

/// <summary>
/// Asks for the service mix report filtered by category.
/// </summary>
public sealed record ShowActMixReportMessage(ActCategory Category);

/// <summary>Fiscal navigation to a given target.</summary>
public sealed record FiscalNavigationMessage(FiscalTarget Target);

/// <summary>Asks for the fiscal view to be shown.</summary>
public sealed record ShowFiscalMessage;

/// <summary>Posted when the UI culture changes.</summary>
public sealed record LanguageChangedMessage(Language Language);
