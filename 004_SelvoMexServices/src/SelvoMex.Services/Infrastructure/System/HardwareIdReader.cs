using Microsoft.Win32;

namespace SelvoMex.Services.Infrastructure.System;

/// <summary>
/// Lit le marqueur matériel stable de la machine : <c>MachineGuid</c> du registre sous Windows,
/// <c>/etc/machine-id</c> (ou <c>/var/lib/dbus/machine-id</c>) sous Linux.
/// </summary>
public static class HardwareIdReader
{
    private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
    private const string MachineGuidValue = "MachineGuid";

    private static readonly string[] LinuxMachineIdFiles = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

    /// <summary>Le marqueur de la machine, ou <c>null</c> si aucune source n'est lisible.</summary>
    public static string? ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(CryptographyKey);
            return Normalize(key?.GetValue(MachineGuidValue) as string);
        }

        foreach (var path in LinuxMachineIdFiles)
        {
            try
            {
                if (File.Exists(path) && Normalize(File.ReadAllText(path)) is { } id)
                {
                    return id;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // source suivante
            }
        }

        return null;
    }

    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
}
