/*
 * Save request for the cabinet identity: name, practitioner line and address, each in Fr and Ar
 * forms, plus two phones and an email, all nullable.
 */
namespace SelvoMex.Domain.Contracts.Settings;

public sealed record SaveCabinetIdentityRequest(
    string? NameFr, string? NameAr,
    string? PractitionerLineFr, string? PractitionerLineAr,
    string? AddressFr, string? AddressAr,
    string? Phone, string? Phone2, string? Email);
