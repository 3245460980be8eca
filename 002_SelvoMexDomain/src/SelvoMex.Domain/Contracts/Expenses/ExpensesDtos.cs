/*
 * Immutable records that carry expense attachment, detail, category and supplier data; the detail
 * record wraps one expense row with its attachment list and a VAT visibility flag.
 */
using SelvoMex.Domain.Entities;

namespace SelvoMex.Domain.Contracts.Expenses;

public sealed record ExpenseAttachmentDto(
    int Id, string FileName, string MimeType, int SizeBytes, string Sha256, bool IsImage);

/// <summary>
/// Holds the raw file bytes for download, while the attachment record above carries only metadata.
/// </summary>
public sealed record ExpenseAttachmentFile(byte[] Content, string ContentType, string FileName);

public sealed record ExpenseDetailDto(
    ExpenseRowDto Row,
    IReadOnlyList<ExpenseAttachmentDto> Attachments,
    bool IsVatVisible);

public sealed record ExpenseCategoryDto(
    int Id, string LabelFr, string LabelAr,
    bool IsDeductibleByDefault, int DisplayOrder,
    bool IsSystem, bool IsActive, bool CanDeactivate);

public sealed record SupplierDto(
    int Id, string Name, string? Phone, string? Address, string? Notes,
    bool IsActive, int ExpenseCount);
