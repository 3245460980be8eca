namespace SelvoMex.Domain.Enums;

/// <summary>Kind of patient image.</summary>
public enum ImageType
{
    /// <summary>Panoramic radiograph.</summary>
    Panoramic = 1,

    /// <summary>Retroalveolar radiograph.</summary>
    Retroalveolar = 2,

    /// <summary>Photograph.</summary>
    Photo = 3,

    /// <summary>Any other image.</summary>
    Other = 4
}
