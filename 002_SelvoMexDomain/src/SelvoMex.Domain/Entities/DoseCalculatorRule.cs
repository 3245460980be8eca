using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Entities;

/// <summary>Règle de dose pédiatrique par DCI, voie et concentration (RG-M04-011).</summary>
public class DoseCalculatorRule
{
    public int Id { get; set; }

    /// <summary>DCI concernée.</summary>
    public string Inn { get; set; } = string.Empty;

    public AdministrationRoute Route { get; set; }

    /// <summary>Libellé de concentration (ex. « 250 mg/5 ml »), rapproché du dosage du médicament.</summary>
    public string ConcentrationLabel { get; set; } = string.Empty;

    /// <summary>Concentration en mg par ml.</summary>
    public double ConcentrationMgPerMl { get; set; }

    /// <summary>Bornes de poids (kg) de validité de la règle.</summary>
    public double MinWeightKg { get; set; }
    public double MaxWeightKg { get; set; }

    /// <summary>Posologie quotidienne en mg/kg/jour (minimum et maximum).</summary>
    public double MgPerKgPerDayMin { get; set; }
    public double MgPerKgPerDayMax { get; set; }

    /// <summary>Nombre de prises par jour.</summary>
    public int DosesPerDay { get; set; }

    /// <summary>Plafond quotidien en mg, facultatif.</summary>
    public double? MaxMgPerDay { get; set; }

    public string? Notes { get; set; }

    public bool IsActive { get; set; } = true;
}
