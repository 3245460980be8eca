// Stand-in for the online licence server: one request it received (see LicenceServerStub).
namespace SelvoMex.Stubs.LicenceServer;

/// <summary>Requete recue : chemin, cle produit ou numero de serie, empreinte machine.</summary>
public sealed record LicenceRequest(string Path, string? KeyOrSerial, string? Fingerprint);
