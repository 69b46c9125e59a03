using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TelephoneSip.Licensing;

/// <summary>
/// Device identity sent to the licensing backend: a hash of the Windows MachineGuid and the system
/// volume serial, read without administrator rights (AlloDesk-Pro/context.md §3.12). The raw values
/// are never transmitted.
/// </summary>
public static class DeviceId
{
    /// <summary>
    /// Computed once per process; concurrent first reads can compute it twice but yield the same
    /// text.
    /// </summary>
    private static string? _value;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string? rootPathName,
        StringBuilder? volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber,
        out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);

    /// <summary>The first 16 bytes of a SHA-256, in lower-case hex.</summary>
    public static string Value => _value ??= Compute();

    public static string Name => Environment.MachineName;

    private static string Compute()
    {
        var raw = new StringBuilder("AlloDesk|");
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value adds an empty string, so the hash then rests on the volume
            // serial alone.
            raw.Append(key?.GetValue("MachineGuid") as string ?? "");
        }
        catch
        {
            // Fall back to the volume serial alone.
        }
        raw.Append('|').Append(SystemVolumeSerial());

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString()));
        // Convert.ToHexString gives upper case; it is lowered to match the documented form: 32 hex
        // characters.
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }

    private static string SystemVolumeSerial()
    {
        try
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            var name = new StringBuilder(261);
            var fs = new StringBuilder(261);
            if (GetVolumeInformation(root, name, name.Capacity, out uint serial,
                    out _, out _, fs, fs.Capacity))
            {
                // Eight upper-case hex digits, zero-padded.
                return serial.ToString("X8");
            }
        }
        catch
        {
            // Returns an empty serial if unavailable.
        }
        // Empty when the volume cannot be read; the identity then depends on MachineGuid alone.
        return "";
    }
}
