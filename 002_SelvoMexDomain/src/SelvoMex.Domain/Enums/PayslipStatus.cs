namespace SelvoMex.Domain.Enums;

/// <summary>State of a payslip.</summary>
public enum PayslipStatus
{
    /// <summary>Being prepared.</summary>
    Draft = 1,

    /// <summary>Validated.</summary>
    Validated = 2
}
