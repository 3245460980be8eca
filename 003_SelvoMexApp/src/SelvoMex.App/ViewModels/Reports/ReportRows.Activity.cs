using System.Windows;
using SelvoMex.App.ViewModels.Common;

namespace SelvoMex.App.ViewModels.Reports;

/// <summary>One row of the top-acts section, in rank order.</summary>
public sealed record TopActRow(
    string RankText,
    int Rank,
    string ActCode,
    string ActLabel,
    string CategoryLabel,
    string CountText,
    int Count,
    string BilledText,
    decimal BilledValue)
{
    /// <summary>Flow direction resolved from the act label's text.</summary>
    public FlowDirection ActDirection => BidiText.ResolveFlowDirection(ActLabel);
}

/// <summary>One lab work order of the laboratory section.</summary>
public sealed record LabActivityRow(
    string Number,
    string PatientName,
    string LaboratoryName,
    string WorkType,
    string StatusLabel,
    string SentText,
    string PromisedText,
    string ReceivedText,
    string DelayText,
    int? DelayDays,
    string OverdueText,
    bool IsOverdue,
    string CostText,
    decimal CostValue)
{
    /// <summary>Flow direction resolved from the work type's text.</summary>
    public FlowDirection WorkTypeDirection => BidiText.ResolveFlowDirection(WorkType);
}

/// <summary>One stock item of the stock-usage section.</summary>
public sealed record StockUsageRow(
    string Name,
    string Unit,
    string InText,
    string OutText,
    double OutQuantity,
    string CurrentText,
    string ThresholdText,
    string ValuationText,
    decimal ValuationValue,
    bool IsBelowThreshold)
{
    /// <summary>Flow direction resolved from the item name's text.</summary>
    public FlowDirection NameDirection => BidiText.ResolveFlowDirection(Name);
}
