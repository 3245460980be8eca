using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Settings;

/// <summary>Auteur d'une modification des réglages : utilisateur, rôle et poste.</summary>
public sealed record SettingActionContext(int UserId, UserRole Role, Guid WorkstationId);
