/*
 * Immutable record holding file bytes as read-only memory together with a file name.
 */
namespace SelvoMex.Services.Documents;

public sealed record DocumentArchiveFile(ReadOnlyMemory<byte> Content, string FileName);
