// Stand-in for the GSM modem (see GsmModemStub): one SMS it was sent, decoded from its PDUs.
namespace SelvoMex.Stubs.GsmModem;

/// <summary>Un SMS recu par le modem : destinataire, texte reassemble et PDU recus (hexadecimal).</summary>
public sealed record ReceivedSms(string Number, string Text, IReadOnlyList<string> Pdus);
