namespace SelvoMex.App.Messages;

/// <summary>Publié quand une dent est choisie sur l'odontogramme (numérotation FDI).</summary>
public sealed record ToothSelectedMessage(int FdiNumber);
