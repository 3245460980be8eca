using SelvoMex.Domain.Enums;

namespace SelvoMex.Printing.Documents;

/// <summary>Familles de polices des documents imprimés : une face latine (les valeurs, les
/// montants, les dates) et une face arabe, choisies selon la langue du document.</summary>
public static class PrintingFonts
{
    /// <summary>Face latine, celle que les documents nomment « Inter ».</summary>
    public const string Latin = "Inter";

    /// <summary>Face arabe.</summary>
    public const string Arabic = "Noto Naskh Arabic";

    /// <summary>La famille de polices du texte courant dans <paramref name="language"/>.</summary>
    public static string FamilyFor(Language language) => language == Language.Ar ? Arabic : Latin;
}
