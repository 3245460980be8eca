using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Stock;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Stock;

/// <summary>
/// One stock-movement history line, pre-formatted. The negativity and Type are
/// kept raw for row restyling. Immutable.
/// </summary>
public sealed class StockMovementRow
{
    private StockMovementRow(LocalizationService localization, StockMovementRowDto dto)
    {
        Id = dto.Id;
        Type = dto.Type;

        // Sign the quantity by movement semantic: In rows add, Out rows subtract,
        // other rows show as recorded.
        var signed = dto.Type switch
        {
            StockMovementType.In => dto.Quantity,
            StockMovementType.Out => -dto.Quantity,
            _ => dto.Quantity
        };

        MomentText = StockText.FormatMoment(dto.MovedAt);
        TypeText = StockText.FormatMovementType(localization, dto.Type);
        QuantityText = StockText.FormatSignedQuantity(signed);
        // Out rows and negative adjustments count as negative.
        IsNegative = dto.Type == StockMovementType.Out || (dto.Type == StockMovementType.Adjustment && dto.Quantity < 0);
        NotesText = StockText.OrDash(localization, dto.Notes);
        UserText = StockText.OrDash(localization, dto.UserName);
    }

    public int Id { get; }

    /// <summary>Movement type; raw, for row restyling.</summary>
    public StockMovementType Type { get; }

    /// <summary>True for Out and for signed negative Adjust rows; raw, for row restyling.</summary>
    public bool IsNegative { get; }

    // ── Formatted, for the DataGrid ─────────────────────────────────
    public string MomentText { get; }
    public string TypeText { get; }
    public string QuantityText { get; }
    public string NotesText { get; }
    public string UserText { get; }

    /// <summary>
    /// Arguments are checked here before the constructor formats anything. Labels are fixed at
    /// construction, so a language change needs new rows.
    /// </summary>
    public static StockMovementRow From(LocalizationService localization, StockMovementRowDto dto)
    {
        ArgumentNullException.ThrowIfNull(localization);
        ArgumentNullException.ThrowIfNull(dto);
        return new StockMovementRow(localization, dto);
    }
}
