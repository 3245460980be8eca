namespace SelvoMex.App.Controls.Odontogram;

/// <summary>
/// Minimal shape the hosting module must project for a tooth the odontogram can position.
/// </summary>
public interface IToothLayoutItem
{
    /// <summary>FDI number of the tooth.</summary>
    int FdiNumber { get; }
}
