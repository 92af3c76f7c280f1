using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalveTor.Core;

/// <summary>
/// This PC's identity: the machine id, its one-way hash (the token's <c>dev</c> claim) and its name.
/// The indicator's <c>PritaTiaLicense.DeviceHash()</c> computes the same hash.
/// </summary>
public static class Fingerprint
{
    /// <summary>MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography, else the machine name.</summary>
    public static string MachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) return guid;
        }
        catch { /* no registry here */ }
        return Environment.MachineName;
    }

    /// <summary>SHA-256 of the UTF-8 machine id as 64 upper-case hex characters.</summary>
    public static string DeviceHash() => HashOf(MachineGuid());

    /// <summary>The one-way hash of a machine id, the only form of it that leaves this PC.</summary>
    public static string HashOf(string machineId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId)));

    public static string DeviceName() => Environment.MachineName;
}
