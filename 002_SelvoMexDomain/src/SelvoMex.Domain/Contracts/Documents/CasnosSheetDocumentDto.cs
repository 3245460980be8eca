/*
 * Immutable record holding one year's declared income, retained base, percentage rate, due and
 * paid amounts, optional payment date, reference and issue date.
 */
using System;

namespace SelvoMex.Domain.Contracts.Documents;

public sealed record CasnosSheetDocumentDto(
    int Year,
    long DeclaredIncomeCts,
    long RetainedBaseCts,
    double RatePercent,
    long AmountDueCts,
    long AmountPaidCts,
    DateOnly? PaymentDate,
    string Reference,
    DateOnly IssuedOn);
