namespace SelvoMex.Domain.Contracts.Documents;

/// <summary>
/// What the caller asked the backend to do with a generated document.
/// </summary>
public enum DocumentOutputKind
{
    /// <summary>Send the document to the print queue of the requesting workstation.</summary>
    Print = 1,

    /// <summary>Send the document through the export mechanism (native save dialog on the client).</summary>
    Export = 2
}
