using System.Globalization;
using System.Text.Json;
using SelvoMex.Data;
using SelvoMex.Domain.Entities;

namespace SelvoMex.Services.Fiscal;

/// <summary>Trace d'audit des actions M15, ajoutée au contexte (enregistrée avec l'action).</summary>
public static class FiscalAudit
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Ajoute la ligne d'audit de l'action ; <paramref name="after"/> est sérialisé en JSON.</summary>
    public static void Add(
        SelvoMexDbContext db, DateTime utcNow, string entityType, int entityId, string action,
        FiscalActionContext context, object? after = null)
    {
        db.AuditLogs.Add(new AuditLog
        {
            EntityType = entityType,
            EntityId = entityId.ToString(CultureInfo.InvariantCulture),
            Action = action,
            AfterJson = after is null ? null : JsonSerializer.Serialize(after, JsonOptions),
            UserId = context.UserId,
            WorkstationId = context.WorkstationId.ToString(),
            OccurredAtUtc = utcNow,
        });
    }
}
