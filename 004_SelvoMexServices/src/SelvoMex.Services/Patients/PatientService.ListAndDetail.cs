/*
 * Finds at most five existing patients that may duplicate a patient being entered, matching either
 * an identical phone or both names case-insensitively through ILike after passing both sides
 * through Unaccent. The query runs untracked, and each row reports which of the two tests it met.
 */
using System.Linq.Expressions;

using SelvoMex.Data;
using SelvoMex.Domain.Contracts.Common;
using SelvoMex.Domain.Contracts.Patients;
using SelvoMex.Domain.Entities;
using SelvoMex.Domain.Enums;

using Microsoft.EntityFrameworkCore;

namespace SelvoMex.Services.Patients;

public sealed partial class PatientService
{
    public async Task<IReadOnlyList<DuplicateWarningDto>> FindDuplicatesAsync(
        int? excludedPatientId,
        string? phone,
        string lastName,
        string firstName,
        CancellationToken cancellationToken)
    {
        var lastNamePattern = EscapeLikePattern(lastName);
        var firstNamePattern = EscapeLikePattern(firstName);

        // A null excludedPatientId keeps every row; passing 7 drops patient 7 so an edited record
        // never flags itself. A null phone disables the phone test, leaving name matches only.
        // Sorting down to Id keeps the five-row cut stable, and the projection repeats both tests
        // as flags.
        return await _db.Patients.AsNoTracking()
            .Where(p =>
                (excludedPatientId == null || p.Id != excludedPatientId)
                && ((phone != null && p.Phone == phone)
                    || (EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.LastName), SelvoMexDbFunctions.Unaccent(lastNamePattern))
                        && EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.FirstName), SelvoMexDbFunctions.Unaccent(firstNamePattern)))))
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName).ThenBy(p => p.Id)
            .Take(5)
            .Select(p => new DuplicateWarningDto(
                p.Id, p.LastName, p.FirstName, p.Phone, p.Barcode, phone != null && p.Phone == phone,
                EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.LastName), SelvoMexDbFunctions.Unaccent(lastNamePattern))
                    && EF.Functions.ILike(SelvoMexDbFunctions.Unaccent(p.FirstName), SelvoMexDbFunctions.Unaccent(firstNamePattern))))
            .ToListAsync(cancellationToken);
    }
}
