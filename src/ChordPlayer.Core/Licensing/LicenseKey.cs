using System.Security.Cryptography;
using System.Text;

namespace ChordPlayer.Licensing;

/// Normalising and checking license KEYS. A key is 23 characters once dashes are
/// removed. It starts with a three-letter product prefix, followed by 20 characters
/// from Alphabet: 19 body characters and one check character. It is written as
/// PREFIX-XXXXX-XXXXX-XXXXX-XXXXX.
/// Typing differences that clearly mean the same key are smoothed out:
/// case: always upper. Whitespace, '-' and the en dash '–' are removed.
/// O is read as 0, and I and L are read as 1.
/// U is not in the alphabet.
public static class LicenseKey
{
    /// The 32 characters a key body can contain: digits and letters
    /// without I, L, O or U.
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// Base32 of `bytes`, written with Alphabet.
    public static string Base32(ReadOnlySpan<byte> bytes)
    {
        // Five bits per character, rounded up: 32 bytes give (256 + 4) / 5 = 52 characters.
        var s = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                s.Append(Alphabet[(buffer >> bits) & 31]);
            }
            // Only the bits not yet written are kept, so the buffer stays under 13 bits and never
            // overflows.
            buffer &= (1 << bits) - 1;
        }
        // Leftover bits are padded with zeros on the right to make a last character.
        if (bits > 0) s.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return s.ToString();
    }

    /// The check character for the body: one of Alphabet.
    public static char CheckChar(string prefix, string body19) =>
        Alphabet[SHA256.HashData(Encoding.ASCII.GetBytes(prefix + body19))[0] >> 3];

    /// Returns true, with the formatted key, if `input` is a well-formed key that starts
    /// with `expectedPrefix`. This only checks the SHAPE and the check character.
    /// A typo is caught here, before any activation is tried.
    public static bool TryNormalize(string? input, string expectedPrefix, out string key)
    {
        key = "";
        if (string.IsNullOrWhiteSpace(input)) return false;

        var clean = new StringBuilder();
        foreach (var ch in input)
        {
            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '\u2013') continue;
            clean.Append(char.ToUpperInvariant(ch));
        }
        // The 3-character prefix plus 20 body characters, counted after the separators are
        // dropped.
        if (clean.Length != 23) return false;
        if (!string.Equals(clean.ToString(0, 3), expectedPrefix, StringComparison.Ordinal)) return false;

        var body = clean.ToString(3, 20).Replace('O', '0').Replace('I', '1').Replace('L', '1');
        foreach (var ch in body)
            if (Alphabet.IndexOf(ch) < 0) return false;
        // The check character is computed over the mapped body, so a key typed with O for 0 still
        // passes.
        if (CheckChar(expectedPrefix, body[..19]) != body[19]) return false;

        key = $"{expectedPrefix}-{body[..5]}-{body[5..10]}-{body[10..15]}-{body[15..20]}";
        return true;
    }
}
