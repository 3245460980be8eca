using SelvoMex.Domain.Entities;

namespace SelvoMex.App.ViewModels.Documents;

/// <summary>
/// Available consultation row for linking a new document.
/// </summary>
public sealed record DocumentConsultationOption(int Id, DateOnly Date, string Label);
