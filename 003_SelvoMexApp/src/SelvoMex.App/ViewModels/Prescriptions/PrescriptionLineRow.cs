/*
 * Models one prescription line that is either a catalogue medication, identified by its id, or
 * free text whose label is that text. Identity fields are fixed at construction. Dosage, duration
 * and alert flags raise change notifications through the toolkit's generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.Domain.Enums;

namespace SelvoMex.App.ViewModels.Prescriptions;

public sealed record PrescriptionLanguageOption(Language Language, string Label);

/// <summary>Mutable row model backing one prescription line.</summary>
public partial class PrescriptionLineRow : ObservableObject
{
    public PrescriptionLineRow(
        int medicationId,
        string label,
        string inn,
        string strength,
        bool hasDoseCalculatorRule)
    {
        MedicationId = medicationId;
        Label = label;
        Inn = inn;
        Strength = strength;
        HasDoseCalculatorRule = hasDoseCalculatorRule;
    }

    /// <summary>
    /// This constructor leaves MedicationId null, which is what IsFreeText checks, and leaves
    /// HasDoseCalculatorRule false.
    /// </summary>
    public PrescriptionLineRow(string freeText)
    {
        FreeText = freeText;
        Label = freeText;
        Inn = string.Empty;
        Strength = string.Empty;
    }

    public int? MedicationId { get; }
    public string? FreeText { get; }

    public string Label { get; }
    public string Inn { get; }
    public string Strength { get; }
    public bool HasDoseCalculatorRule { get; }

    [ObservableProperty]
    public partial string Dosage { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DurationText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasAlert { get; set; }

    [ObservableProperty]
    public partial bool HasBlockingAlert { get; set; }

    public bool IsFreeText => !MedicationId.HasValue;

    public PrescriptionLineRow Clone()
    {
        // The constructor is chosen by whether MedicationId is set; a free-text copy falls back to
        // Label if FreeText is null.
        PrescriptionLineRow copy = MedicationId is int medicationId
            ? new PrescriptionLineRow(medicationId, Label, Inn, Strength, HasDoseCalculatorRule)
            : new PrescriptionLineRow(FreeText ?? Label);

        // Alert flags are not copied, so the copy starts with both false.
        copy.Dosage = Dosage;
        copy.DurationText = DurationText;
        return copy;
    }
}
