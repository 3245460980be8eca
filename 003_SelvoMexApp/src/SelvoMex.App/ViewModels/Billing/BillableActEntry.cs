using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SelvoMex.App.Services;
using SelvoMex.App.ViewModels.Patients;
using SelvoMex.Domain.Contracts.Billing;
using SelvoMex.Domain.Contracts.Documents;

namespace SelvoMex.App.ViewModels.Billing;

/// <summary>
/// Une ligne cochable de la boite de dialogue de facturation : un soin realise du dossier pas encore
/// facture (§2.4.4). Empaquete un <see cref="BillableActRowDto"/> avec son
/// libelle localise, son numero de dent et son montant deja formates, pour que la grille ne porte pas de
/// logique.
/// </summary>
public sealed partial class BillableActEntry : ObservableObject
{
    private readonly LocalizedLabel _label;

    public BillableActEntry(BillableActRowDto row, LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(localization);

        PerformedActId = row.PerformedActId;
        FeeCts = row.FeeCts;
        ToothNumber = row.ToothNumber;
        // DateText is formatted once here; ApplyLabels never refreshes it.
        DateText = PatientTextFormatter.FormatDate(row.Date);
        // The label is kept unresolved so ApplyLabels can pick another language later; the other
        // fields are copied once.
        _label = row.Label;

        // Fills the texts before the row is handed to the parent collection.
        ApplyLabels(localization);
    }

    public int PerformedActId { get; }

    /// <summary>Centimes, pour sommer le total cote <see cref="CreateInvoiceViewModel"/>.</summary>
    public long FeeCts { get; }

    /// <summary>Null si le soin ne porte pas sur une dent.</summary>
    public int? ToothNumber { get; }

    /// <summary>Le soin coche pour entrer dans la facture. Coche par defaut : l'animateur desactive
    /// les soins qu'il ne veut pas facturer, rarement l'inverse.</summary>
    [ObservableProperty]
    private bool isSelected = true;

    [ObservableProperty]
    private string actText = string.Empty;

    [ObservableProperty]
    private string toothText = string.Empty;

    /// <summary>Formate deja avec le devise, cf. <see cref="PatientTextFormatter.FormatAmountDa"/>.</summary>
    [ObservableProperty]
    private string amountText = string.Empty;

    public string DateText { get; }

    /// <summary>Leve apres chaque basculement de <see cref="IsSelected"/>, pour que le parent
    /// recalcule le total et l'etat du bouton Facturer.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Recomputes only the language-dependent texts; the parent calls it again for each entry when
    /// the language changes.
    /// </summary>
    public void ApplyLabels(LocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        ActText = _label.For(localization.CurrentLanguage);
        ToothText = PatientTextFormatter.FormatToothNumber(localization, ToothNumber);
        AmountText = PatientTextFormatter.FormatAmountDa(localization, FeeCts);
    }

    /// <summary>Handler genere du ObservableProperty : leve le multicast `Changed` pour que le parent
    /// recalcule le total/le bouton.</summary>
    partial void OnIsSelectedChanged(bool value) => Changed?.Invoke(this, EventArgs.Empty);
}
