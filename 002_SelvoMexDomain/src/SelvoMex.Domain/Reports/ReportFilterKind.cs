namespace SelvoMex.Domain.Reports;

/// <summary>Filters a report accepts; combinable.</summary>
[Flags]
public enum ReportFilterKind
{
    /// <summary>No filter.</summary>
    None = 0,

    /// <summary>Period.</summary>
    Period = 1,

    /// <summary>Time granularity.</summary>
    Granularity = 2,

    /// <summary>Payment method.</summary>
    PaymentMethod = 4,

    /// <summary>Practitioner.</summary>
    Practitioner = 8,

    /// <summary>Act category.</summary>
    ActCategory = 16,

    /// <summary>Expense category.</summary>
    ExpenseCategory = 32,

    /// <summary>Supplier.</summary>
    Supplier = 64,

    /// <summary>Laboratory.</summary>
    Laboratory = 128,

    /// <summary>Work order status.</summary>
    WorkOrderStatus = 256,

    /// <summary>Stock item.</summary>
    StockItem = 512,

    /// <summary>Debt age bucket.</summary>
    AgeBucket = 1024,

    /// <summary>Minimum balance.</summary>
    MinBalance = 2048
}
