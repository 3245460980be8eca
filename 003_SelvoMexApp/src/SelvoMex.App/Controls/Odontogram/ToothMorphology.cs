namespace SelvoMex.App.Controls.Odontogram;

/// <summary>Crown shape family a tooth is drawn with.</summary>
public enum ToothMorphology
{
    /// <summary>
    /// Declaration order runs from the front of the arch to the back. Values start at zero.
    /// </summary>
    Incisor,
    Canine,
    Premolar,
    Molar,
}
