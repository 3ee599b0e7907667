/*
 * Builds a machine identifier from a platform-specific raw ID: the Windows registry MachineGuid,
 * the serial number parsed from ioreg output on macOS, or /etc/machine-id elsewhere. It hashes
 * that ID with a fixed suffix, so the returned value is not the raw ID itself. Each reader catches
 * its own errors and returns a fixed fallback string, so lookup failures never reach the caller,
 * but every machine that hits the same fallback gets the same identifier.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MX36App.License;

public static class HwidGenerator
{
    public static string Generate()
    {
        string raw = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? GetWindowsMachineGuid()
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? GetMacSerialNumber()
                : ReadFile("/etc/machine-id").Trim();

        var combined = raw + ":MX36-v1";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        // SHA-256 yields 32 bytes, which is 64 hex characters; keeping the first 32 characters
        // keeps the first 16 bytes of the hash.
        return Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }

    [SupportedOSPlatform("windows")]
    private static string GetWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a missing value both end in the fallback string rather than null.
            return key?.GetValue("MachineGuid")?.ToString() ?? "win-fallback";
        }
        catch { return "win-fallback"; }
    }

    private static string GetMacSerialNumber()
    {
        try
        {
            var psi = new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEnd();
            var match = Regex.Match(output, @"""IOPlatformSerialNumber""\s*=\s*""([^""]+)""");
            return match.Success ? match.Groups[1].Value : "mac-fallback";
        }
        catch { return "mac-fallback"; }
    }

    private static string ReadFile(string path)
    {
        try { return File.ReadAllText(path); }
        catch { return "linux-fallback"; }
    }
}
