namespace SelvoMex.Domain.Contracts.Payments;

/// <summary>
/// Age of a debt, read by checking them from the most aged down. A debt belongs
/// to the most aged band it reaches — 45 days is 31–60, not merely "over 30".
/// </summary>
public enum DebtAgeBucket
{
    /// <summary>Up to 30 days — declared and kept, never hidden (R-M07-064).</summary>
    UpTo30 = 1,

    /// <summary>More than 30 and up to 60 days.</summary>
    From31To60 = 2,

    /// <summary>More than 60 and up to 90 days.</summary>
    From61To90 = 3,

    /// <summary>More than 90 days.</summary>
    Over90 = 4
}

/// <summary>
/// State of one installment of a treatment plan (R-M07-040).
/// </summary>
public enum InstallmentState
{
    /// <summary>Paid in full — taken out of today's and forecast amounts (R-M07-041).</summary>
    Paid = 1,

    /// <summary>Not yet due.</summary>
    Upcoming = 2,

    /// <summary>Due and unpaid.</summary>
    Overdue = 3
}
