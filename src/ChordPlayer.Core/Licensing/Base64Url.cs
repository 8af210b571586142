namespace ChordPlayer.Licensing;

/// Base64url encoding and decoding, without padding.
public static class Base64Url
{
    /// Decodes base64url text; missing padding is added back. Throws FormatException on bad input.
    public static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // A length of 1 mod 4 can't come from whole bytes. Lengths 2 and 3 need two or one '='
        // restored.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "=";  break;
            case 1: throw new FormatException("Bad base64url length.");
        }
        return Convert.FromBase64String(s);
    }

    /// Encodes bytes as base64url without padding.
    public static string Encode(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
