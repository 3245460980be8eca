using SelvoMex.Services.Payments;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Fiscal;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Services.Fiscal;

/// <summary>
/// Écriture commune des déclarations M15 (G50, annuelles, récapitulatif social) : la
/// déclaration générée, ses rubriques figées et la trace d'audit, dans une transaction.
/// Une fois générée, la base refuse toute correction du contenu (DeclarationIntegrity).
/// </summary>
public static class DeclarationWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>La déclaration existante d'un type et d'une période, s'il y en a une.</summary>
    public static Task<Declaration?> FindAsync(
        SelvoMexDbContext db, DeclarationType type, string periodKey, CancellationToken cancellationToken)
        => db.Declarations.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Type == type && d.PeriodKey == periodKey, cancellationToken);

    /// <summary>Enregistre la déclaration générée et ses rubriques ; renvoie sa ligne de registre.</summary>
    public static async Task<DeclarationRowDto> GenerateAsync(
        SelvoMexDbContext db, DateTime utcNow, DeclarationType type, string periodKey, int fiscalProfileId,
        IReadOnlyList<G50LineDto> lines, long totalCts, object payload, FiscalActionContext context,
        CancellationToken cancellationToken)
    {
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        var declaration = new Declaration
        {
            Type = type,
            PeriodKey = periodKey,
            FiscalProfileId = fiscalProfileId,
            TotalAmount = ReceivableLedger.FromCts(totalCts),
            PayloadJson = JsonSerializer.Serialize(payload, JsonOptions),
            Status = DeclarationStatus.Generated,
        };
        db.Declarations.Add(declaration);
        await db.SaveChangesAsync(cancellationToken);

        db.G50Lines.AddRange(lines.Select(l => new G50Line
        {
            DeclarationId = declaration.Id,
            RubricCode = l.RubricCode,
            LabelFr = l.LabelFr,
            Base = ReceivableLedger.FromCts(l.BaseCts),
            Rate = l.RatePercent,
            Amount = ReceivableLedger.FromCts(l.AmountCts),
        }));

        var row = ToRow(declaration, false);
        FiscalAudit.Add(db, utcNow, nameof(Declaration), declaration.Id, "Generate", context, row);
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return row;
    }

    /// <summary>Ligne du registre des déclarations.</summary>
    public static DeclarationRowDto ToRow(Declaration d, bool hasPdf) => new(
        d.Id, d.Type, d.PeriodKey, d.Status, ReceivableLedger.ToCts(d.TotalAmount), d.FiledDate, d.PaidDate, hasPdf);
}
