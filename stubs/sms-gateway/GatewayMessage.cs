// Stand-in for the HTTP SMS gateway (see SmsGatewayStub): one message it has taken.
namespace SelvoMex.Stubs.SmsGateway;

/// <summary>Un message pris par la passerelle : destinataire, texte, emetteur, segments factures.</summary>
public sealed record GatewayMessage(
    string Id,
    string To,
    string Text,
    string? Sender,
    int Segments,
    decimal Cost,
    string Status,
    DateTime ReceivedAtUtc);
