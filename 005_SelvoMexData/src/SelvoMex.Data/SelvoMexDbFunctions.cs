namespace SelvoMex.Data;

/// <summary>
/// Fonctions PostgreSQL appelables dans les requêtes LINQ ; traduites par EF Core
/// (voir <see cref="SelvoMexDbContext"/>), jamais exécutées en mémoire.
/// </summary>
public static class SelvoMexDbFunctions
{
    /// <summary>Retire les accents (extension PostgreSQL <c>unaccent</c>) pour la recherche.</summary>
    public static string Unaccent(string value) =>
        throw new InvalidOperationException("SelvoMexDbFunctions.Unaccent ne s'exécute que dans une requête EF Core.");
}
