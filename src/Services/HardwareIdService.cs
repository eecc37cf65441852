/*
 * Derives a stable machine identifier from the UUID of the computer system product and the serial
 * numbers of the base board and BIOS. The values are normalized, joined and hashed with SHA-256,
 * and the hash is shortened to a grouped hex string.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Cyrera.Mep.Services;

public static partial class HardwareIdService
{
    public static string GetHardwareId()
    {
        var values = new List<string>();

        AddWmiValue(values, "Win32_ComputerSystemProduct", "UUID");
        AddWmiValue(values, "Win32_BaseBoard", "SerialNumber");
        AddWmiValue(values, "Win32_BIOS", "SerialNumber");

        // Blank entries are dropped and the others are trimmed and upper-cased, so case or padding
        // differences in the reported values do not change the result.
        var normalized = string.Join("|", values
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim().ToUpperInvariant()));

        if (string.IsNullOrWhiteSpace(normalized))
        {
            // Used only when no hardware value was gathered; the identifier then depends on the
            // machine and domain names instead.
            normalized = Environment.MachineName + "|" + Environment.UserDomainName;
        }

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));

        // The uppercase hex digest has 64 characters. Only the first 32 are kept, split into four
        // groups of eight, for example "0123ABCD-…-…-…".
        return $"{hash[..8]}-{hash.Substring(8, 8)}-{hash.Substring(16, 8)}-{hash.Substring(24, 8)}";
    }
}
