/*
 * A read record and a save request, each carrying the same two fields: the preferred Language and
 * the preferred Theme enum values.
 */
using SelvoMex.Domain.Enums;

namespace SelvoMex.Domain.Contracts.Settings;

public sealed record UserPreferencesDto(
    Language PreferredLanguage,
    Theme PreferredTheme);

public sealed record SaveUserPreferencesRequest(
    Language PreferredLanguage,
    Theme PreferredTheme);
