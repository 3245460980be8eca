using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using SelvoMex.Services.Infrastructure.System;

namespace SelvoMex.Services.Licensing;

/// <summary>
/// Empreinte machine (V2-5) : SHA-256 du marqueur matériel lu par <see cref="HardwareIdReader"/>
/// (MachineGuid sous Windows, machine-id sous Linux), à défaut des adresses MAC jointes.
/// </summary>
public sealed class WindowsMachineFingerprintProvider : IMachineFingerprintProvider
{
    private readonly Lazy<string> _fingerprint = new(Compute);

    /// <inheritdoc />
    public string GetFingerprint() => _fingerprint.Value;

    private static string Compute()
    {
        var marker = HardwareIdReader.ReadMachineId() ?? ReadMacAddresses();
        return marker is null
            ? string.Empty
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(marker)));
    }

    /// <summary>Adresses MAC des interfaces physiques, triées et jointes ; <c>null</c> s'il n'y en a aucune.</summary>
    private static string? ReadMacAddresses()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .Where(mac => mac.Length > 0 && mac.Any(c => c != '0'))
            .Order(StringComparer.Ordinal)
            .ToList();

        return addresses.Count == 0 ? null : string.Join('|', addresses);
    }
}
