using System;
using System.Collections.Generic;
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Documents;

// Printable-document contracts: payment ticket, prescription and a
// simplified payslip, plus the shared landscape-layout rule.

/// <summary>Minimal data slice for a payment ticket. <c>AmountCts</c> is
/// signed — refund/reversal rows carry a negative amount.</summary>
public sealed record PaymentTicketDocumentDto(
    int PaymentId,
    DocumentPatientDto Patient,
    long AmountCts,
    PaymentMethod Method,
    long OutstandingBalanceCts,
    DateTime PaidAt,
    DateOnly IssuedOn)
{
    /// <summary>A reversal carries a strictly negative amount; accounted for
    /// explicitly rather than implied by <see cref="Method"/>.</summary>
    public bool IsReversal => AmountCts < 0;

    /// <summary>Renderer-friendly unsigned amount.</summary>
    public long AbsoluteAmountCts => Math.Abs(AmountCts);
}

/// <summary>One prescription line: a label (medication or therapeutic act),
/// its administration instructions, and a duration in days.</summary>
public sealed record PrescriptionDocumentLineDto(string Label, string Dosage, int? DurationDays);

/// <summary>Prescription body: patient, practitioner line, optional weight,
/// the prescribed lines and free-text notes.</summary>
public sealed record PrescriptionDocumentDto(
    int PrescriptionId,
    DateOnly IssuedDate,
    DocumentPatientDto Patient,
    string PractitionerLine,
    double? WeightKg,
    IReadOnlyList<PrescriptionDocumentLineDto> Lines,
    string? Notes);

/// <summary>Simplified single-employee payslip. Every <c>*Cts</c> field is
/// in centimes; the employer's CNAS share is reported separately.</summary>
public sealed record PayslipDocumentDto(
    string EmployeeName,
    string Position,
    string SocialSecurityNumber,
    int Year,
    int Month,
    long GrossCts,
    long PostSalaryCts,
    long AllowancesCts,
    long CnasEmployeeCts,
    long CnasEmployerCts,
    long IrgBaseCts,
    long IrgWithheldCts,
    long NetPayCts,
    DateOnly IssuedOn);

/// <summary>Side-effect-free helpers for deciding a document's landscape
/// layout: when the declared column count exceeds
/// <see cref="LandscapeColumnThreshold"/>, the document renders in landscape.</summary>
public static class ReportLayout
{
    /// <summary>Landscape kicks in when the declared column count exceeds this
    /// value.</summary>
    public const int LandscapeColumnThreshold = 6;

    /// <summary>Landscape when the declared column count exceeds
    /// <see cref="LandscapeColumnThreshold"/>.</summary>
    public static bool IsLandscapeFor(int columnCount)
        => columnCount > LandscapeColumnThreshold;
}
