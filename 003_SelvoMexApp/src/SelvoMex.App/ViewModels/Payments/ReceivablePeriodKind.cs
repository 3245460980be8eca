namespace SelvoMex.App.ViewModels.Payments;

/// <summary>
/// Time range selected for the receivables barograph (ui-spec §12.3 "Jour précis, semaine, mois, année,
/// ou sur une période"). Pure display concern: the underlying data (`GetUnpaidConsultationsQuery`) has
/// no date filter at all, so this only re-windows what is already loaded client-side.
/// </summary>
public enum ReceivablePeriodKind
{
    /// <summary>One specific calendar day.</summary>
    Day = 1,

    /// <summary>A calendar week, Monday-Sunday (cabinet's ISO normalization — handbook §7.2).</summary>
    Week = 2,

    /// <summary>A calendar month.</summary>
    Month = 3,

    /// <summary>A calendar year.</summary>
    Year = 4,

    /// <summary>The whole outstanding queue, no period filter (default — nobody has picked a window yet).</summary>
    All = 5
}
