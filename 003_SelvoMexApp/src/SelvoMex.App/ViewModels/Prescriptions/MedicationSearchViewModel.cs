using SelvoMex.Domain.Contracts.Prescriptions;

namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>Choix d'une concentration additionnelle de la meme presentation INN/forme (RG-M05-011).</summary>
public sealed record DoseConcentrationOption(DoseCalculatorRuleDto Rule, string Label);

/// <summary>Calcul de la posologie : encapsule l'enum <see cref="Domain.Enums.AdministrationRoute"/> pour la liste deroulante.</summary>
public sealed record DoseRouteOption(Domain.Enums.AdministrationRoute Route, string Label);
