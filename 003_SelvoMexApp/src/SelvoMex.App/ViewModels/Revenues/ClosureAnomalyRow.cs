using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Revenues;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Revenues;

/// <summary>Anomalie de clôture affichée (§ CDC M06 4.2.5 · M08 4.9.3.1) — <see cref="ClosureAnomalyKind.ItemsWithoutPayment"/> n'est pas réparable.</summary>
public sealed class ClosureAnomalyRow
{
    private ClosureAnomalyRow(LocalizationService localization, ClosureAnomalyDto dto)
    {
        PaymentId = dto.PaymentId;
        // Only OrphanPayment counts as repairable; every other kind, including
        // ItemsWithoutPayment, is shown without a repair action.
        IsRepairable = dto.Kind == ClosureAnomalyKind.OrphanPayment;
        Date = RevenueText.FormatDate(dto.Date);
        Label = dto.Label;
        Expected = RevenueText.FormatAmountDa(localization, dto.ExpectedCts);
        Actual = RevenueText.FormatAmountDa(localization, dto.ActualCts);
        // The resource key comes from the enum member name, so renaming a ClosureAnomalyKind
        // member needs a matching "Revenues_Anomaly_" resource entry.
        Kind = localization.GetString($"Revenues_Anomaly_{dto.Kind}");
    }

    /// <summary>Identifiant du paiement — passé à la réparation (§ CDC M06 7.12).</summary>
    public int PaymentId { get; }

    /// <summary>Seuls les paiements orphelins sont réparables côté backend (analyse swagger).</summary>
    public bool IsRepairable { get; }

    /// <summary>Libellé localisé de la nature de l'anomalie.</summary>
    public string Kind { get; }

    public string Date { get; }

    public string Label { get; }

    public string Expected { get; }

    public string Actual { get; }

    /// <summary>
    /// Both arguments are checked here because the private constructor reads them without checks.
    /// </summary>
    public static ClosureAnomalyRow From(LocalizationService localization, ClosureAnomalyDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new ClosureAnomalyRow(localization, dto);
    }
}
