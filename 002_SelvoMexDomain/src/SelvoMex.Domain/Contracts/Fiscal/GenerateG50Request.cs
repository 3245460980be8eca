namespace SelvoMex.Domain.Contracts.Fiscal;

/// <summary>S4.A4/A5 — заявка за генериране на G-50: година + месец + ръчно въведен stamp duty в cents.</summary>
public sealed record GenerateG50Request(int Year, int Month, long StampDutyCts);
