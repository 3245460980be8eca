/*
 * Builds display rows for the payments screens. The immutable rows turn plan-balance, installment
 * and payment records into texts through PaymentText and LocalizationService once, in their
 * constructors, so their texts do not follow a later language change unless the rows are rebuilt.
 * InstallmentDraftRow holds an editable schedule line and reports each edit through its Changed
 * event. ReceivablePeriodOption lists the receivable periods, resolves each to a date range
 * relative to a given day, and can re-read its label through ApplyLabels.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Payments;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>
/// The billed, paid and remaining amounts are each formatted once, with no arithmetic between them
/// here.
/// </summary>
public sealed class PlanBalanceRow
{
    public PlanBalanceRow(TreatmentPlanBalanceDto balance, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(balance);

        TreatmentPlanId = balance.TreatmentPlanId;
        Label = balance.Label;
        BilledText = PaymentText.FormatAmountDa(localization, balance.BilledCts);
        PaidText = PaymentText.FormatAmountDa(localization, balance.PaidCts);
        RemainingText = PaymentText.FormatAmountDa(localization, balance.RemainingCts);
    }

    public int TreatmentPlanId { get; }

    public string Label { get; }

    public string BilledText { get; }

    public string PaidText { get; }

    public string RemainingText { get; }
}

public sealed class InstallmentRow
{
    public InstallmentRow(InstallmentRowDto installment, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(installment);

        Id = installment.Id;
        State = installment.State;
        DueDateText = PaymentText.FormatDate(localization, installment.DueDate);
        AmountText = PaymentText.FormatAmountDa(localization, installment.AmountCts);
        StateText = PaymentText.FormatInstallmentState(localization, installment.State);
    }

    public int Id { get; }

    public InstallmentState State { get; }

    public string DueDateText { get; }

    public string AmountText { get; }

    public string StateText { get; }
}

public sealed class PaymentHistoryRow
{
    /// <summary>Ligne de l'historique des encaissements d'un patient ; une contre-passation est négative.</summary>
    public PaymentHistoryRow(PaymentRowDto payment, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(localization);
        Id = payment.Id;
        AmountCts = payment.AmountCts;
        DocumentId = payment.DocumentId;
        // A row is a reversal when it points to another payment, while IsReversed comes from the
        // record as given.
        IsReversal = payment.ReversalOfPaymentId is not null;
        IsReversed = payment.IsReversed;
        IsNegative = payment.AmountCts < 0;
        DateText = PaymentText.FormatLocalDate(localization, payment.PaidAt);
        AmountText = PaymentText.FormatAmountDa(localization, payment.AmountCts);
        MethodText = PaymentText.FormatMethod(localization, payment.Method);
        // The ticket label shows only when a document is attached to the payment.
        TicketText = payment.DocumentId is null ? string.Empty : localization.GetString("Payments_History_Ticket");
        // The reversal label takes precedence, so a row that is both a reversal and reversed shows
        // only the reversal label.
        StateText = IsReversal
            ? localization.GetString("Payments_History_Reversal")
            : IsReversed ? localization.GetString("Payments_History_Reversed") : string.Empty;
    }

    public int Id { get; }

    public long AmountCts { get; }

    public int? DocumentId { get; }

    public bool IsReversal { get; }

    public bool IsReversed { get; }

    public bool IsNegative { get; }

    public string DateText { get; }

    public string AmountText { get; }

    public string MethodText { get; }

    public string TicketText { get; }

    public string StateText { get; }

    /// <summary>
    /// Only an original payment that has not yet been reversed offers reversal.
    /// </summary>
    public bool CanReverse => !IsReversal && !IsReversed;
}

public sealed partial class InstallmentDraftRow : ObservableObject
{
    [ObservableProperty]
    private DateTime? dueDate;

    [ObservableProperty]
    private string amountText;

    public InstallmentDraftRow(DateTime dueDate, long amountCts)
    {
        // Assigns the backing fields directly, so the change hooks and Changed do not fire during
        // construction.
        this.dueDate = dueDate;
        amountText = PaymentText.FormatAmount(amountCts);
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Parses the current text each call, and returns false when PaymentText cannot read it, so
    /// callers must check the result before using amountCts.
    /// </summary>
    public bool TryGetAmountCts(out long amountCts) => PaymentText.TryParseAmountCts(AmountText, out amountCts);

    /// <summary>
    /// Raised on every edit of either field so a listener can recompute after each change.
    /// </summary>
    partial void OnDueDateChanged(DateTime? value) => Changed?.Invoke(this, EventArgs.Empty);

    partial void OnAmountTextChanged(string value) => Changed?.Invoke(this, EventArgs.Empty);
}

public sealed partial class ReceivablePeriodOption : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string labelText = string.Empty;

    public ReceivablePeriodOption(string labelKey, ReceivablePeriodKind kind, bool isSelected = false)
    {
        LabelKey = labelKey;
        Kind = kind;
        // Set through the field, so creating an option raises no property-change notification.
        this.isSelected = isSelected;
    }

    public string LabelKey { get; }

    public ReceivablePeriodKind Kind { get; }

    public static IReadOnlyList<ReceivablePeriodOption> CreateDefaults(LocalizationService localization)
    {
        // Only the "All" option starts selected, and every label is filled before the list is
        // returned.
        var options = new[]
        {
            new ReceivablePeriodOption("Payments_Receivable_Period_Day", ReceivablePeriodKind.Day),
            new ReceivablePeriodOption("Payments_Receivable_Period_Week", ReceivablePeriodKind.Week),
            new ReceivablePeriodOption("Payments_Receivable_Period_Month", ReceivablePeriodKind.Month),
            new ReceivablePeriodOption("Payments_Receivable_Period_Year", ReceivablePeriodKind.Year),
            new ReceivablePeriodOption("Payments_Receivable_Period_All", ReceivablePeriodKind.All, true)
        };

        foreach (var option in options)
        {
            option.ApplyLabels(localization);
        }

        return options;
    }

    /// <summary>
    /// For the first four kinds the range ends today and starts on today, the Monday of this week,
    /// the first of the month, or January 1. Any other kind gives both ends null.
    /// </summary>
    public (DateOnly? From, DateOnly? To) Resolve(DateOnly today)
    {
        return Kind switch
        {
            ReceivablePeriodKind.Day => (today, today),
            ReceivablePeriodKind.Week => (today.AddDays(-DaysSinceMonday(today)), today),
            ReceivablePeriodKind.Month => (new DateOnly(today.Year, today.Month, 1), today),
            ReceivablePeriodKind.Year => (new DateOnly(today.Year, 1, 1), today),
            _ => (null, null)
        };
    }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        LabelText = localization.GetString(LabelKey);
    }

    private static int DaysSinceMonday(DateOnly today)
    {
        // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 maps Monday to 0 and Sunday to 6. For
        // a Wednesday, value 3, (3 + 6) % 7 = 2, so the week starts two days back.
        return ((int)today.DayOfWeek + 6) % 7;
    }
}
