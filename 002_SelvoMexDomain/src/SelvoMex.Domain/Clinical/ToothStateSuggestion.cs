using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Clinical;

/// <summary>
/// The advisory tooth-state suggested by an act's category (objective 6.9, rapport-synthese §D4).
/// </summary>
/// <remarks>
/// <b>Advisory only.</b> This never changes a tooth — the practitioner confirms the change
/// separately (R-M04-012), and acts of every category remain recordable on a tooth in any
/// state (R-M04-011). The mapping is provisional, waiting on a clinical expert's
/// confirmation (impl-decisions §5.1).
/// </remarks>
public static class ToothStateSuggestion
{
    /// <summary>
    /// The advisory tooth-state an act of the given category is commonly followed by, or
    /// <c>null</c> when the category's consequence on the tooth is not predictable in advance
    /// (orthodontics, periodontics, pathology) and the practitioner decides on the spot
    /// (rapport-synthese §D4).
    /// </summary>
    public static ToothState? ForCategory(ActCategory category) => category switch
    {
        ActCategory.DC => ToothState.Filled,
        ActCategory.Prosthesis => ToothState.Crowned,
        ActCategory.Implant => ToothState.ImplantPlaced,
        _ => null
    };
}
