namespace SelvoMex.Printing.Barcode;

/// <summary>Élément calculé d'un symbole Code128.</summary>
public sealed record Code128Symbol(string Value, IReadOnlyList<int> ElementWidths, int TotalModules);
