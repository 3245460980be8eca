namespace SelvoMex.Domain.Enums;

/// <summary>Kind of generated document.</summary>
public enum DocumentType
{
    /// <summary>Prescription.</summary>
    Prescription = 1,

    /// <summary>Quote.</summary>
    Quote = 2,

    /// <summary>Invoice.</summary>
    Invoice = 3,

    /// <summary>Payment ticket.</summary>
    PaymentTicket = 4,

    /// <summary>Appointment ticket.</summary>
    AppointmentTicket = 5,

    /// <summary>Care sheet.</summary>
    CareSheet = 6,

    /// <summary>Fee sheet.</summary>
    FeeSheet = 7,

    /// <summary>Medical certificate.</summary>
    MedicalCertificate = 8,

    /// <summary>Debtor statement.</summary>
    DebtorStatement = 9,

    /// <summary>Mirror of the G50 form.</summary>
    G50Mirror = 10,

    /// <summary>Ledger book.</summary>
    LedgerBook = 11,

    /// <summary>Payslip.</summary>
    Payslip = 12,

    /// <summary>CNAS recap.</summary>
    CnasRecap = 13,

    /// <summary>DAS recap.</summary>
    DasRecap = 14,

    /// <summary>CASNOS sheet.</summary>
    CasnosSheet = 15,

    /// <summary>Laboratory work order.</summary>
    WorkOrderDoc = 16,

    /// <summary>BNC annual recap.</summary>
    BncAnnualRecap = 17,

    /// <summary>IRG estimate sheet.</summary>
    IrgEstimateSheet = 18,

    /// <summary>Stock-take report.</summary>
    StockTakeReport = 19,

    /// <summary>Stock period report.</summary>
    StockPeriodReport = 20,

    /// <summary>Report.</summary>
    Report = 21,

    /// <summary>Laboratory work order (other name of <see cref="WorkOrderDoc"/>).</summary>
    WorkOrder = WorkOrderDoc
}
