namespace SelvoMex.Domain.Abstractions;

/// <summary>Describes the database extract produced by a backup.</summary>
/// <param name="ToolVersion">Version of the snapshot engine that produced the file.</param>
public sealed record DbSnapshotInfo(string ToolVersion);
