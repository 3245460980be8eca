namespace SelvoMex.Domain.Contracts.Imaging;

/// <summary>
/// Result of a <see cref="PatientImageRowDto"/> import. Carries the
/// persisted (or matched-duplicate) image row alongside a flag indicating
/// whether the dedup branch short-circuited the import to an existing row
/// rather than inserting a new one.
///
/// <para>
/// Surfacing the dedup outcome explicitly keeps the renderer free of the
/// "did the user just upload the same file twice?" inference - the
/// front-end can choose its own UX (silent merge vs "we already had this"
/// toast). The flag is false on a normal save.
/// </para>
/// </summary>
public sealed record ImportPatientImageResultDto(
    PatientImageRowDto Image,
    bool IsDuplicate);
