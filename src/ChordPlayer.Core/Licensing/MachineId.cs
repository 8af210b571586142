using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ChordPlayer.Licensing;

/// Identifies this computer for a product. Each value is hashed together with the
/// product name, so only hashes leave this class.
///   • "M1" — the Windows machine GUID from the registry. When it can't be read,
///     the computer name is used instead.
///   • "M2" — the SMBIOS system UUID. It is empty when none can be read, or when the
///     UUID is all zeros or all 0xFF.
public static class MachineId
{
    private static MachineIdentity? _cached;
    private static string? _cachedProduct;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature, uint firmwareTableId,
        [Out] byte[]? firmwareTableBuffer, uint bufferSize);

    /// Both hashed identifiers for this computer. They are cached for the last product asked for.
    public static MachineIdentity For(string product)
    {
        // Only one product is cached, so asking for another product reads and hashes again and
        // replaces the cache.
        if (_cached is not null && _cachedProduct == product) return _cached;
        var m1 = ReadMachineGuid();
        var m2 = ReadSmbiosUuid();
        // Each value is hashed with the product and its kind, so identifiers differ between products.
        _cached = new MachineIdentity(Hash(product, "m1", m1), m2 is null ? "" : Hash(product, "m2", m2));
        _cachedProduct = product;
        return _cached;
    }

    public static string Hash(string product, string kind, string raw)
        => LicenseKey.Base32(SHA256.HashData(Encoding.UTF8.GetBytes($"SIM-MACHINE-v1|{product}|{kind}|{raw}")))[..26];
        // The first 26 characters are kept, which is 130 bits.

    private static string ReadMachineGuid()
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The GUID is trimmed and lowercased, so formatting differences don't change the hash.
            if (key?.GetValue("MachineGuid") is string g && g.Length > 0) return g.Trim().ToLowerInvariant();
        }
        catch (Exception) { }
        // The prefix keeps this value from ever equalling a real machine GUID.
        return "no-machine-guid|" + Environment.MachineName.ToLowerInvariant();  // stable-ish fallback
    }

    /// The SMBIOS system UUID as hex, or null if no usable one can be read.
    private static string? ReadSmbiosUuid()
    {
        try
        {
            const uint rsmb = 0x52534D42;  // 'RSMB'
            // Called without a buffer, this returns the size needed.
            uint len = GetSystemFirmwareTable(rsmb, 0, null, 0);
            if (len < 8) return null;
            var buf = new byte[len];
            // A different size on the second call means the read failed, so no UUID is used.
            if (GetSystemFirmwareTable(rsmb, 0, buf, len) != len) return null;

            // The header's length field, at offset 4, gives the size of the table data. It is
            // limited to what was actually read.
            int total = Math.Min(buf.Length, 8 + BitConverter.ToInt32(buf, 4));
            int p = 8;  // the SMBIOS table data, after RawSMBIOSData's 8-byte header
            while (p + 4 <= total)
            {
                byte type = buf[p], length = buf[p + 1];
                // A structure header is at least 4 bytes, so a smaller length can't be walked.
                // Type 127 ends the table.
                if (length < 4 || type == 127) break;
                // A length of 0x19 or more means the 16-byte UUID at offset 8 is present, and p +
                // 24 keeps it inside the buffer.
                if (type == 1 && length >= 0x19 && p + 24 <= total)  // System Information; offset 8 = 16-byte UUID
                {
                    // The first three UUID fields are little-endian. The raw 16 bytes are
                    // hex-encoded as they are, because the value only needs to be consistent.
                    var uuid = buf.AsSpan(p + 8, 16);
                    if (uuid.IndexOfAnyExcept((byte)0) < 0 || uuid.IndexOfAnyExcept((byte)0xFF) < 0) return null;
                    return Convert.ToHexString(uuid);
                }
                // The text strings follow the structure's formatted part.
                p += length;
                while (p + 1 < total && !(buf[p] == 0 && buf[p + 1] == 0)) p++;  // skip over the string table
                p += 2;  // past the double 0 that ends it
            }
        }
        catch (Exception) { }
        return null;
    }
}
