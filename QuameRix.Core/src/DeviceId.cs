using System;
using System.Security.Cryptography;
using System.Text;

namespace QuameRix.Core;

/// <summary>
/// Per-device licences on Windows. The device id is a SHA-256 of a fixed, versioned salt
/// plus the machine's MachineGuid, as lower-case hex, salt string first.
/// </summary>
public static class DeviceId
{
    /// <summary>Fixed salt; "v1" versions it.</summary>
    public const string Salt = "quamerix-win:v1:";

    /// <summary>SHA-256(salt + MachineGuid), hex, lower-case — the wire device id. The
    /// GUID is trimmed and uppercased before hashing (registry casing can vary), so any
    /// producer MUST do the same.</summary>
    public static string Hash(string machineGuid) =>
        Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(Salt + machineGuid.Trim().ToUpperInvariant())));
}
