/*
 * Immutable records for system API exchanges: demo login accounts with their roles, an
 * availability flag for that list, and a fresh-start request paired with a preview of patient,
 * appointment and demo-account counts.
 */
namespace SelvoMex.Domain.Contracts.SystemApi;

public sealed record DemoAccountDto(
    string Username,
    string Password,
    string Role
);

public sealed record DemoAccessDto(
    bool Available,
    IReadOnlyList<DemoAccountDto> Accounts
);

public sealed record FreshStartRequest(
    string Confirmation,
    string Password
);

public sealed record FreshStartPreview(
    bool Available,
    int Patients,
    int Appointments,
    int DemoAccounts
);
