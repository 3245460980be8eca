using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Appointments;

/// <summary>
/// Auteur d'une opération sur les rendez-vous : utilisateur, rôle et poste de travail de la session.
/// </summary>
public sealed record AppointmentActionContext(int UserId, UserRole Role, Guid WorkstationId);
