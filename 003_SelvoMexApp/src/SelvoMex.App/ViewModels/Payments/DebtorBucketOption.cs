using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;

namespace SelvoMex.App.ViewModels.Payments;

/// <summary>One selectable option of the debtor age-bucket filter.</summary>
public sealed partial class DebtorBucketOption : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DebtorBucketOption"/> class.
    /// </summary>
    /// <param name="labelKey">The localization key of the option's label.</param>
    /// <param name="bucket">The bucket the option filters to; <see langword="null"/> selects every debtor.</param>
    /// <param name="isSelected">Whether the option starts selected.</param>
    public DebtorBucketOption(
        string labelKey,
        Domain.Contracts.Payments.DebtAgeBucket? bucket,
        bool isSelected = false)
    {
        this.LabelKey = labelKey;
        this.Bucket = bucket;
        // The field is assigned directly, bypassing the generated setter, so constructing an
        // option never raises PropertyChanged for IsSelected.
        this.isSelected = isSelected;
    }

    /// <summary>Gets the localization key of the option's label.</summary>
    public string LabelKey { get; }

    /// <summary>Gets the bucket the option filters to; <see langword="null"/> selects every debtor.</summary>
    public Domain.Contracts.Payments.DebtAgeBucket? Bucket { get; }

    /// <summary>
    /// Builds the “all + four buckets” ascending option list, with the “all” option
    /// selected.
    /// </summary>
    /// <param name="localization">The localization service resolving the labels.</param>
    /// <returns>The options, ordered all-first then by ascending age and localized.</returns>
    public static IReadOnlyList<DebtorBucketOption> CreateDefaults(LocalizationService localization)
    {
        // Array order is display order: "all" first, then buckets by ascending age. Only the "all"
        // option (null bucket) starts selected, so the initial filter shows every debtor.
        DebtorBucketOption[] options =
        [
            new(
                "Payments_Debtors_Bucket_All",
                bucket: null,
                isSelected: true),
            new(
                "Payments_Debtors_Bucket_UpTo30",
                Domain.Contracts.Payments.DebtAgeBucket.UpTo30),
            new(
                "Payments_Debtors_Bucket_From31To60",
                Domain.Contracts.Payments.DebtAgeBucket.From31To60),
            new(
                "Payments_Debtors_Bucket_From61To90",
                Domain.Contracts.Payments.DebtAgeBucket.From61To90),
            new(
                "Payments_Debtors_Bucket_Over90",
                Domain.Contracts.Payments.DebtAgeBucket.Over90)
        ];

        // Labels are resolved before the list is returned, so callers get visible text without
        // calling ApplyLabels. The same call is repeated when the language changes.
        foreach (DebtorBucketOption option in options)
        {
            option.ApplyLabels(localization);
        }

        return options;
    }

    /// <summary>Re-resolves the localized label from the current language.</summary>
    /// <param name="localization">The localization service resolving the label.</param>
    public void ApplyLabels(LocalizationService localization)
    {
        // A null service throws before LabelText is touched, so the previous label survives a
        // failed refresh.
        ArgumentNullException.ThrowIfNull(localization);

        this.LabelText = localization.GetString(this.LabelKey);
    }

    /// <summary>
    /// Selecting this option does not clear the others; this class only stores the flag and
    /// notifies.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string labelText = string.Empty;
}
