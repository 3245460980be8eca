namespace SelvoMex.Services.Backup;

/// <summary>Volume amovible vu au moment de la sauvegarde : sa racine et sa disponibilite.</summary>
public sealed record ExternalVolume(string RootPath, bool IsReady);
