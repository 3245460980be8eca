namespace SelvoMex.Domain.Contracts.Reports;

/// <summary>
/// Which tab of the figure report the export reproduces: what was collected, or what was
/// billed. The export must carry the tab the office has open rather than always
/// defaulting to the collected figures, because the two answer different questions and a
/// document that quietly changes the subject would mislead before anyone read its name.
/// </summary>
public enum ReportTab
{
    /// <summary>Collected — received payments, net of refunds by rule.</summary>
    Collected = 1,

    /// <summary>Billed — acts carried out in the period, the study (Étude) figure.</summary>
    Billed = 2
}
