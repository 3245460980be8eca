/*
 * Builds one display row per employee from an EmployeeDto, turning its money fields into text with
 * MoneyFormat.FromCentimes and keeping the DTO itself for later use by dialogs.
 */
using SelvoMex.Domain.Clinical;
using SelvoMex.Domain.Contracts.Fiscal;

namespace SelvoMex.App.ViewModels.Fiscal;

/// <summary>List-ready DZD projection of one employee.</summary>
public sealed record EmployeeRow(
    int Id,
    string Name,
    string Position,
    string SocialSecurityNumber,
    bool HasNoSocialNumber,
    string PostSalaryText,
    string AllowancesText,
    bool IsActive,
    EmployeeDto Dto)
{
    /// <summary>Projects an <see cref="EmployeeDto"/> for the grid and dialogs.</summary>
    public static EmployeeRow From(EmployeeDto dto)
    {
        // A null DTO throws here rather than failing midway through the projection.
        ArgumentNullException.ThrowIfNull(dto);

        // A null name part concatenates as empty, and Trim removes the leftover space, so "Dupont"
        // with no first name gives "Dupont". A null number is shown as empty text, while a
        // whitespace-only number also sets HasNoSocialNumber but keeps its spaces in the text.
        return new(
            dto.Id,
            (dto.LastName + " " + dto.FirstName).Trim(),
            dto.Position,
            dto.SocialSecurityNumber ?? string.Empty,
            string.IsNullOrWhiteSpace(dto.SocialSecurityNumber),
            MoneyFormat.FromCentimes(dto.PostSalaryCts),
            MoneyFormat.FromCentimes(dto.AllowancesCts),
            dto.IsActive,
            dto);
    }
}
