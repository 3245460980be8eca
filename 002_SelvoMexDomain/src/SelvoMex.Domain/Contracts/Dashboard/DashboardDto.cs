using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Dashboard;

/// Repere de sauvegarde affiche sur le dashboard.
/// <param name="FinishedAtUtc">Date de fin, UTC.</param>
/// <param name="Success">Termine avec succes.</param>
/// <param name="HasExternalCopy">Une copie externe est connue comme presente.</param>
public sealed record DashboardBackupDto(
    DateTime FinishedAtUtc,
    bool Success,
    bool HasExternalCopy);

/// Dernier patient cree.
/// <param name="FullName">Nom complet.</param>
/// <param name="Sex">Sexe, s'il est renseigne.</param>
/// <param name="AgeYears">Age en annees revolues, s'il est connu.</param>
/// <param name="PractitionerName">Praticien referent, vide s'aucun.</param>
/// <param name="CreatedAt">Date de creation, UTC.</param>
public sealed record LastPatientDto(
    string FullName,
    Gender? Sex,
    int? AgeYears,
    string PractitionerName,
    DateTime CreatedAt);

/// Nombre d'actes d'une categorie dans le mois en cours.
public sealed record ActCategoryCountDto(ActCategory Category, int Count);

/// Nombre de patients d'un groupe d'age.
public sealed record DemographicGroupDto(string Group, int Count);

/// Echeance fiscale a venir (caisse, liasse, TVA).
/// <param name="Label">Libelle de l'echeance.</param>
/// <param name="DueDate">Date d'echeance.</param>
/// <param name="DaysLeft">Jours restants, negatif si depassee.</param>
public sealed record FiscalDeadlineDto(
    string Label,
    DateOnly DueDate,
    int DaysLeft);

/// Tableau de bord d'accueil synthetique.
/// <param name="NewPatientsThisMonth">Patients crees depuis le 1er du mois en
/// cours ; <paramref name="NewPatientsPreviousMonth"/> le mois precedent, pour
/// la variation affichee en tendance.</param>
/// <param name="LastBackup">Null si aucune sauvegarde n'est connue.</param>
public sealed record DashboardDto(
    int PatientCount,
    int WaitingCount,
    int TodayAppointmentCount,
    long OutstandingReceivablesCts,
    IReadOnlyList<LastPatientDto> LastPatients,
    IReadOnlyList<ActCategoryCountDto> ActCategoryDistribution,
    IReadOnlyList<DemographicGroupDto> Demographics,
    IReadOnlyList<FiscalDeadlineDto> FiscalDeadlines,
    int NewPatientsThisMonth = 0,
    int NewPatientsPreviousMonth = 0,
    DashboardBackupDto? LastBackup = null);
