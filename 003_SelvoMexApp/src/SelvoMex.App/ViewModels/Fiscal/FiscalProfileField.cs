namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>The editable fields of the fiscal profile (Ratatouille amendments 4, 7 and 8).</summary>
public enum FiscalProfileField
{
    /// <summary>Nothing is being edited.</summary>
    None = 0,

    /// <summary>Commercial name or surname (raison sociale / nom / prénom).</summary>
    BusinessName = 1,

    /// <summary>NIF.</summary>
    Nif = 2,

    /// <summary>NIS.</summary>
    Nis = 3,

    /// <summary>Article d'imposition.</summary>
    TaxArticle = 4,

    /// <summary>Recette / inspection des impôts.</summary>
    TaxOffice = 5,

    /// <summary>"En vigueur depuis".</summary>
    EffectiveFrom = 6
}
