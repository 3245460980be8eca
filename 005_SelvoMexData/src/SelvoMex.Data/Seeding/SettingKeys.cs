namespace SelvoMex.Data.Seeding;

/// <summary>
/// Clés de réglages (table <c>Setting</c>) posées par le seeder.
/// </summary>
public static class SettingKeys
{
    /// <summary>Un jeu de démonstration a été demandé pour cette base.</summary>
    public const string DemoDataRequested = "Demo.DataRequested";

    /// <summary>Nom du cabinet (français).</summary>
    public const string CabinetName = "Cabinet.NameFr";

    /// <summary>Téléphone principal du cabinet.</summary>
    public const string CabinetPhone = "Cabinet.Phone";

    /// <summary>Adresse électronique du cabinet.</summary>
    public const string CabinetEmail = "Cabinet.Email";

    /// <summary>Adresse postale du cabinet (français).</summary>
    public const string CabinetAddress = "Cabinet.AddressFr";

    /// <summary>Numéro d'identification fiscale (NIF) du cabinet.</summary>
    public const string CabinetNif = "Cabinet.Nif";
}
