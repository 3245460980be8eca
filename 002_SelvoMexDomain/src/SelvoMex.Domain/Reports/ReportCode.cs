namespace SelvoMex.Domain.Reports;

/// <summary>Identifies one of the available reports.</summary>
public enum ReportCode
{
    /// <summary>Report 01.</summary>
    Rpt01 = 1,

    /// <summary>Report 02.</summary>
    Rpt02 = 2,

    /// <summary>Report 03.</summary>
    Rpt03 = 3,

    /// <summary>Report 04.</summary>
    Rpt04 = 4,

    /// <summary>Report 05.</summary>
    Rpt05 = 5,

    /// <summary>Report 06.</summary>
    Rpt06 = 6,

    /// <summary>Report 07.</summary>
    Rpt07 = 7,

    /// <summary>Report 08.</summary>
    Rpt08 = 8,

    /// <summary>Report 09.</summary>
    Rpt09 = 9,

    /// <summary>Report 10.</summary>
    Rpt10 = 10,

    /// <summary>Chiffre d'affaires (other name of <see cref="Rpt01"/>).</summary>
    Revenue = Rpt01,

    /// <summary>Dépenses (other name of <see cref="Rpt02"/>).</summary>
    Expenses = Rpt02,

    /// <summary>Bénéfice (other name of <see cref="Rpt03"/>).</summary>
    Profit = Rpt03,

    /// <summary>Nouveaux patients (other name of <see cref="Rpt04"/>).</summary>
    NewPatients = Rpt04,

    /// <summary>Répartition des actes (other name of <see cref="Rpt05"/>).</summary>
    ActMix = Rpt05,

    /// <summary>Rendez-vous manqués (other name of <see cref="Rpt06"/>).</summary>
    NoShows = Rpt06,

    /// <summary>Actes les plus pratiqués (other name of <see cref="Rpt07"/>).</summary>
    TopActs = Rpt07,

    /// <summary>Impayés (other name of <see cref="Rpt08"/>).</summary>
    Receivables = Rpt08,

    /// <summary>Activité laboratoire (other name of <see cref="Rpt09"/>).</summary>
    LabActivity = Rpt09,

    /// <summary>Consommation du stock (other name of <see cref="Rpt10"/>).</summary>
    StockUsage = Rpt10
}
