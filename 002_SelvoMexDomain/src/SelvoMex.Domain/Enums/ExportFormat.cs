namespace SelvoMex.Domain.Enums;

/// <summary>File format of an export.</summary>
public enum ExportFormat
{
    /// <summary>PDF document.</summary>
    Pdf = 1,

    /// <summary>Excel workbook.</summary>
    Excel = 2,

    /// <summary>ZIP archive.</summary>
    Zip = 3
}
