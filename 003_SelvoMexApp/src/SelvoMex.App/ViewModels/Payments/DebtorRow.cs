using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>A debtors-list row with its amount and age pre-formatted as display text.</summary>
public sealed partial class DebtorRow : ObservableObject
{
    /// <summary>Initializes a new instance of the <see cref="DebtorRow"/> class.</summary>
    /// <param name="row">The read model carried by this row.</param>
    /// <param name="localization">The localization service resolving the display text.</param>
    public DebtorRow(Domain.Contracts.Payments.DebtorRowDto row, LocalizationService localization)
    {
        // Only the row is checked here. A null localization throws later, from ApplyLabels.
        ArgumentNullException.ThrowIfNull(row);

        // These values are copied once and never change. Only the text properties are rewritten
        // afterwards.
        this.PatientId = row.PatientId;
        this.FullName = row.FullName;
        this.OutstandingBalanceCts = row.OutstandingBalanceCts;
        this.AgeDays = row.AgeDays;
        this.Bucket = row.Bucket;
        this.LastPaymentAt = row.LastPaymentAt;
        this.HasActiveSchedule = row.HasActiveSchedule;

        // Text is resolved during construction so a new row renders at once. A null localization
        // makes construction throw here.
        this.ApplyLabels(localization);
    }

    /// <summary>Gets the owning patient's database identifier.</summary>
    public int PatientId { get; }

    /// <summary>Gets the owning patient's full name.</summary>
    public string FullName { get; }

    /// <summary>Gets the aggregate outstanding balance, in centimes.</summary>
    public long OutstandingBalanceCts { get; }

    /// <summary>Gets the age, in whole days, of the patient's oldest invoice due date.</summary>
    public int AgeDays { get; }

    /// <summary>Gets the aging bucket <see cref="AgeDays"/> falls into.</summary>
    public Domain.Contracts.Payments.DebtAgeBucket Bucket { get; }

    /// <summary>Gets the most recent recorded payment, or <see langword="null"/> when none.</summary>
    public DateTime? LastPaymentAt { get; }

    /// <summary>Gets a value indicating whether the patient has an active installment schedule.</summary>
    public bool HasActiveSchedule { get; }

    /// <summary>Re-resolves the culture-aware display text from the current language.</summary>
    /// <param name="localization">The localization service resolving the row text.</param>
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        this.BalanceText = PaymentText.FormatAmountDa(localization, this.OutstandingBalanceCts);
        // The day count is formatted with the invariant culture, so its digits don't depend on the
        // current culture. For example, AgeDays 45 passes "45" into the localized template.
        this.AgeText = localization.GetFormattedString(
            "Payments_Debtors_AgeDays",
            this.AgeDays.ToString(CultureInfo.InvariantCulture));
        // The key is built from the enum member name. For example, UpTo30 gives
        // "Payments_Debtors_Bucket_UpTo30", the same key DebtorBucketOption uses. Renaming a
        // DebtAgeBucket member therefore needs a matching resource key.
        this.BucketText = localization.GetString(
            "Payments_Debtors_Bucket_" + this.Bucket.ToString());

        this.LastPaymentText = PaymentText.FormatLocalDate(localization, this.LastPaymentAt);
        // Without an active schedule, the shared no-value text is shown rather than an empty
        // string.
        this.ScheduleText = localization.GetString(
            this.HasActiveSchedule ? "Payments_Debtors_ScheduleActive" : "Common_NoValue");
    }

    [ObservableProperty]
    private string balanceText = string.Empty;

    [ObservableProperty]
    private string ageText = string.Empty;

    [ObservableProperty]
    private string bucketText = string.Empty;

    [ObservableProperty]
    private string lastPaymentText = string.Empty;

    [ObservableProperty]
    private string scheduleText = string.Empty;
}
