/*
 * Defines records for license status and install results, and builds a machine identifier by
 * hashing registry values, the machine name, the OS version and a fixed text into a hyphen-grouped
 * hex string.
 */
using System.Security.Cryptography;
using System.Text;

namespace ModernPos.Services;

public sealed record LicenseState(
    bool IsValid,
    string Message,
    bool Enforced,
    DateTimeOffset? ExpiresAt,
    bool IsUnlimited = false,
    bool IsDemo = false,
    string DetailMessage = "");

public sealed record LicenseInstallResult(bool IsValid, string Message);

public static class MachineLock
{
    public static string CurrentMachineId()
    {
        var seed = string.Join('|',
            ReadRegistryValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            ReadRegistryValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate"),
            Environment.MachineName,
            Environment.OSVersion.VersionString,
            "IxroNor");
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        // Keeps the first 32 hex characters, which are the first 16 of the 32 digest bytes.
        var compact = Convert.ToHexString(digest)[..32];
        // Splits them into eight four-character groups, giving 39 characters with hyphens.
        return string.Join("-", Enumerable.Range(0, 8).Select(index => compact.Substring(index * 4, 4)));
    }

    private static string ReadRegistryValue(string key, string name)
    {
        try
        {
            // Asks for the 64-bit registry view, even from a 32-bit process.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var valueKey = baseKey.OpenSubKey(key);
            return Convert.ToString(valueKey?.GetValue(name)) ?? "";
        }
        catch
        {
            // A missing key or value, or any failure, becomes an empty string, so the seed still
            // builds.
            return "";
        }
    }
}
