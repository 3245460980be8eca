using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SelvoMex.App.Services;
using SelvoMex.Domain.Contracts.Documents;
using SelvoMex.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace SelvoMex.App.ViewModels.Documents;

/// <summary>
/// Patient document row with localized display labels.
/// </summary>
public sealed partial class PatientDocumentRow : ObservableObject
{
    private const string IssuedAtFormat = "dd/MM/yyyy HH:mm";

    [ObservableProperty]
    private string typeText = string.Empty;

    [ObservableProperty]
    private string numberText = string.Empty;

    [ObservableProperty]
    private string languageText = string.Empty;

    [ObservableProperty]
    private string issuedAtText = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="PatientDocumentRow"/> class.
    /// </summary>
    /// <param name="row">Document DTO row.</param>
    /// <param name="localization">Localization service.</param>
    public PatientDocumentRow(PrintableDocumentRowDto row, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(row);

        Id = row.Id;
        Type = row.Type;
        DocumentLanguage = row.Language;
        IssuedAtUtc = row.IssuedAtUtc;
        Number = row.Number;
        HasArchivedFile = row.HasArchivedFile;
        ApplyLabels(localization);
    }

    public int Id { get; }

    public DocumentType Type { get; }

    public Language DocumentLanguage { get; }

    public DateTime IssuedAtUtc { get; }

    public string Number { get; }

    public bool HasArchivedFile { get; }

    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        // The key is built from the enum member name, so renaming a DocumentType member needs a
        // matching resource key.
        TypeText = localization.GetString($"Documents_Type_{Type}");
        // A null, empty or whitespace-only number shows the shared no-value placeholder.
        NumberText = string.IsNullOrWhiteSpace(Number)
            ? localization.GetString("Common_NoValue")
            : Number;
        // Every language other than Ar falls back to the French code.
        LanguageText = localization.GetString(
            DocumentLanguage == Language.Ar
                ? "Common_LangCodeAr"
                : "Common_LangCodeFr");

        // Values read back from storage may carry an Unspecified kind, which ToLocalTime would
        // treat as already local and leave unchanged. SpecifyKind only relabels the value as UTC
        // without shifting its ticks, so the conversion to local time always happens.
        var utcValue = DateTime.SpecifyKind(IssuedAtUtc, DateTimeKind.Utc);
        // The invariant culture keeps the "/" and ":" separators fixed whatever the UI culture is,
        // giving a 24-hour day/month/year hour:minute text.
        IssuedAtText = utcValue.ToLocalTime().ToString(IssuedAtFormat, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Represents one quick filter button and its selected state.
/// </summary>
public sealed partial class DocumentFilterOption : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private string labelText = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="DocumentFilterOption"/> class.
    /// </summary>
    /// <param name="labelKey">Localization key shown on button.</param>
    /// <param name="types">Document types represented by this filter.</param>
    /// <param name="isSelected">Initial selected state.</param>
    public DocumentFilterOption(
        string labelKey,
        IReadOnlyList<DocumentType> types,
        bool isSelected = false)
    {
        LabelKey = labelKey;
        Types = types;
        // Setting the backing field skips the PropertyChanged notification while the object is
        // still being built.
        this.isSelected = isSelected;
    }

    public string LabelKey { get; }

    public IReadOnlyList<DocumentType> Types { get; }

    /// <summary>
    /// Creates localized default quick-filter buttons.
    /// </summary>
    /// <param name="localization">Localization service.</param>
    /// <returns>Default ordered quick-filter options.</returns>
    public static IReadOnlyList<DocumentFilterOption> CreateDefaults(LocalizationService localization)
    {
        // "Others" covers every type that has no dedicated quick filter.
        var otherTypes = Enum.GetValues<DocumentType>()
            .Where(type => type is not (DocumentType.Prescription or DocumentType.PaymentTicket or DocumentType.AppointmentTicket))
            .ToArray();
        // The "All" option has null Types, so consumers must treat null as "no type filter" before
        // iterating. It is also the only option that starts selected.
        var options = new[]
        {
            new DocumentFilterOption("Documents_Filter_All", null!, isSelected: true),
            new DocumentFilterOption("Documents_Filter_Prescriptions", [DocumentType.Prescription]),
            new DocumentFilterOption("Documents_Filter_Tickets", [DocumentType.PaymentTicket, DocumentType.AppointmentTicket]),
            new DocumentFilterOption("Documents_Filter_Others", otherTypes),
        };

        foreach (var option in options)
        {
            option.ApplyLabels(localization);
        }

        return options;
    }

    /// <summary>
    /// Refreshes visible option labels from current language.
    /// </summary>
    /// <param name="localization">Localization service.</param>
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);
        LabelText = localization.GetString(LabelKey);
    }
}
