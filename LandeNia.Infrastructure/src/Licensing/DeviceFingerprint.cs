using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LandeNia.Infrastructure.Licensing;

/// <summary>
/// Stable device id: hash of the <c>MachineGuid</c> value under
/// HKLM\SOFTWARE\Microsoft\Cryptography.
///
/// WHY MachineGuid over the legacy hash: machine name, user name and OS platform
/// change on a computer rename or a local→domain move, which silently changed the
/// hash and locked out paying customers; MachineGuid survives those. A reinstall
/// that formats the disk generates a new MachineGuid and therefore a new device id.
///
/// Non-Windows, or when the value cannot be read: falls back to the legacy hash so
/// dev/CI on Linux keeps working. <see cref="Matches(string)"/> accepts either hash,
/// so tokens issued against the legacy hash stay valid.
/// </summary>
public static class DeviceFingerprint
{
    public static string Compute()
    {
        var machineGuid = TryReadMachineGuid();
        if (machineGuid is null)
            return ComputeLegacy();

        return Hash("mg|" + machineGuid);
    }

    /// <summary>The v1.0.0 H2 legacy hash, preserved verbatim so already-issued licences in
    /// the field stay verifiable while we migrate (ADR-0014 — do not edit this expression).</summary>
    public static string ComputeLegacy()
    {
        const char Separator = '|';
        string[] raw = [Environment.MachineName, Environment.UserName, Environment.OSVersion.Platform.ToString()];
        return Hash(string.Join(Separator, raw));
    }

    /// <summary>Single verification function. New hash OR legacy hash — covers
    /// already-issued tokens signed against either.</summary>
    public static bool Matches(string deviceHash) =>
        string.Equals(deviceHash, Compute(), StringComparison.OrdinalIgnoreCase)
        || string.Equals(deviceHash, ComputeLegacy(), StringComparison.OrdinalIgnoreCase);

    /// <summary>SHA-256 truncated to 16 hex chars (64 bits).</summary>
    private static string Hash(string raw) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];

    /// <summary>Reads <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>. A missing
    /// or unreadable key is NOT an error (returns null → legacy fallback).</summary>
    private static string? TryReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") is string value && value.Length > 0 ? value : null;
        }
        catch
        {
            return null;
        }
    }
}
