namespace SelvoMex.App.Controls.Odontogram;

/// <summary>
/// Géométrie du schéma dentaire tel que le praticien le lit, face au patient : quatre rangées
/// (arcade supérieure permanente, supérieure temporaire, inférieure temporaire, inférieure
/// permanente), la droite du patient à gauche de l'écran. Les dents temporaires se placent sous
/// les colonnes des permanentes de même rang. Sert au placement des dents et au déplacement de la
/// sélection au clavier.
/// </summary>
public static class OdontogramLayout
{
    /// <summary>Nombre de colonnes d'une rangée (huit dents par demi-arcade permanente).</summary>
    public const int ColumnCount = 16;

    /// <summary>Nombre de rangées du schéma.</summary>
    public const int RowCount = 4;

    private const int HalfArch = 8;
    private const int QuadrantSize = 10;

    // Rangées de haut en bas : (quadrant à gauche de l'écran, quadrant à droite).
    private static readonly (int Left, int Right)[] RowQuadrants = [(1, 2), (5, 6), (8, 7), (4, 3)];

    /// <summary>
    /// Rangée (0 en haut) et colonne (0 à gauche) d'une dent ; <see langword="false"/> pour un numéro
    /// FDI hors du schéma.
    /// </summary>
    public static bool TryGetPosition(int fdiNumber, out int row, out int column)
    {
        var quadrant = fdiNumber / QuadrantSize;
        var rank = fdiNumber % QuadrantSize;
        row = Array.FindIndex(RowQuadrants, r => r.Left == quadrant || r.Right == quadrant);
        var teeth = quadrant >= 5 ? 5 : HalfArch;
        if (row < 0 || rank < 1 || rank > teeth)
        {
            column = -1;
            return false;
        }

        // Du centre vers l'extérieur : la dent 1 touche la ligne médiane.
        column = RowQuadrants[row].Left == quadrant ? HalfArch - rank : HalfArch - 1 + rank;
        return true;
    }

    /// <summary>Forme de couronne d'une dent d'après son rang dans le quadrant.</summary>
    public static ToothMorphology MorphologyOf(int fdiNumber)
    {
        var temporary = fdiNumber / QuadrantSize >= 5;
        return (fdiNumber % QuadrantSize) switch
        {
            1 or 2 => ToothMorphology.Incisor,
            3 => ToothMorphology.Canine,
            4 or 5 when !temporary => ToothMorphology.Premolar,
            _ => ToothMorphology.Molar,
        };
    }

    /// <summary>
    /// Dent voisine de <paramref name="fdiNumber"/> dans la direction donnée, parmi celles que
    /// <paramref name="isNavigable"/> accepte : à gauche ou à droite sur la même rangée, en haut ou en
    /// bas sur la rangée suivante qui en porte une, à la colonne la plus proche. Sans dent de départ
    /// sur le schéma, la première dent accessible en lecture. <see langword="null"/> en bout de course.
    /// </summary>
    public static int? GetNeighbour(int fdiNumber, ToothNavigationDirection direction, Func<int, bool> isNavigable)
    {
        ArgumentNullException.ThrowIfNull(isNavigable);
        var rows = Enumerable.Range(0, RowCount).Select(row => TeethOfRow(row).Where(isNavigable).ToList()).ToList();

        if (!TryGetPosition(fdiNumber, out var row, out var column))
        {
            return rows.SelectMany(teeth => teeth).Cast<int?>().FirstOrDefault();
        }

        switch (direction)
        {
            case ToothNavigationDirection.Left:
            case ToothNavigationDirection.Right:
                var step = direction == ToothNavigationDirection.Right ? 1 : -1;
                return rows[row]
                    .Where(tooth => Math.Sign(ColumnOf(tooth) - column) == step)
                    .OrderBy(tooth => Math.Abs(ColumnOf(tooth) - column))
                    .Cast<int?>()
                    .FirstOrDefault();
            default:
                var rowStep = direction == ToothNavigationDirection.Down ? 1 : -1;
                for (var next = row + rowStep; next >= 0 && next < RowCount; next += rowStep)
                {
                    if (rows[next].Count > 0)
                    {
                        return rows[next].OrderBy(tooth => Math.Abs(ColumnOf(tooth) - column)).First();
                    }
                }
                return null;
        }
    }

    // Dents d'une rangée, de gauche à droite.
    private static IEnumerable<int> TeethOfRow(int row)
    {
        var (left, right) = RowQuadrants[row];
        var teeth = left >= 5 ? 5 : HalfArch;
        for (var rank = teeth; rank >= 1; rank--)
        {
            yield return (left * QuadrantSize) + rank;
        }
        for (var rank = 1; rank <= teeth; rank++)
        {
            yield return (right * QuadrantSize) + rank;
        }
    }

    private static int ColumnOf(int fdiNumber) => TryGetPosition(fdiNumber, out _, out var column) ? column : -1;
}
