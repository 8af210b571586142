using System.Security.Cryptography;
using Microsoft.Win32;

namespace ChordPlayer.Licensing;

/// Two hashed identifiers for a computer. M1 comes from the Windows machine GUID.
/// M2 comes from the SMBIOS UUID, and it is empty when the UUID could not be read.
public sealed record MachineIdentity(string M1, string M2)
{
    /// True if `other` is the same computer. That is the case when M1 matches, or when
    /// M2 is not empty and matches. A change to one of the two identifiers therefore
    /// doesn't lose the activation.
    public bool Matches(MachineIdentity other)
        => string.Equals(M1, other.M1, StringComparison.Ordinal)
        || (M2.Length > 0 && string.Equals(M2, other.M2, StringComparison.Ordinal));
}
