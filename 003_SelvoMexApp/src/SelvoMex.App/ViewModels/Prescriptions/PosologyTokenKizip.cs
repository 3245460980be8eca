namespace SelvoMex.App.ViewModels.Prescriptions;

/// <summary>Auto-completion token kind (handbook Prescriptions §6.4): whole-word match vs digit (independent of letter case) vs. configurable prefix symbol.</summary>
public enum PosologyTokenKind
{
    /// <summary>Plain text, matched against words.</summary>
    Word = 0,

    /// <summary>Numeric argument (case no. 4) — matched independently of letter case.</summary>
    Digit = 1,

    /// <summary>Prefix symbol (default «-», editable in settings) — left outside the suggested text when accepted.</summary>
    Prefix = 2,

    /// <summary>Conjonction arabe « و » : le mot suivant s'y accole sans espace.</summary>
    Conjunction = 3
}
