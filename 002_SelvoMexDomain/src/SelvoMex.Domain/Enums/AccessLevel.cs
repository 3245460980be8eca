namespace SelvoMex.Domain.Enums;

/// <summary>Level of access granted on a module.</summary>
public enum AccessLevel
{
    /// <summary>No access.</summary>
    None = 0,

    /// <summary>Read-only access.</summary>
    Read = 1,

    /// <summary>Read and write access.</summary>
    Write = 2,

    /// <summary>Read-only access (other name of <see cref="Read"/>).</summary>
    ReadOnly = Read,

    /// <summary>Read and write access (other name of <see cref="Write"/>).</summary>
    ReadWrite = Write,

    /// <summary>Read, write and delete access.</summary>
    ReadWriteDelete = 3,

    /// <summary>Consultation (other name of <see cref="Read"/>).</summary>
    Query = Read,

    /// <summary>Consultation (other name of <see cref="Read"/>).</summary>
    Inquiry = Read,

    /// <summary>Saisie (other name of <see cref="Write"/>).</summary>
    Create = Write,

    /// <summary>Saisie (other name of <see cref="Write"/>).</summary>
    Entry = Write,

    /// <summary>Consultation (other name of <see cref="Read"/>).</summary>
    View = Read,

    /// <summary>Modification (other name of <see cref="Write"/>).</summary>
    Edit = Write,

    /// <summary>Enregistrement (other name of <see cref="Write"/>).</summary>
    Save = Write,

    /// <summary>Gestion des référentiels (other name of <see cref="Write"/>).</summary>
    Maintenance = Write,

    /// <summary>Gestion des dossiers (other name of <see cref="Write"/>).</summary>
    RecordManagement = Write
}
