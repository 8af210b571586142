using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ChordPlayer.Licensing;

namespace ChordPlayer.Tests;

/// Keys and license tokens the tests make for themselves, signed with a key of their own.
static class TestTokens
{
    /// <summary>
    /// A new key is made on each run, so its tokens pass only where Trusted is supplied.
    /// </summary>
    public static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Keyed by kid. "test-1" is Make's default, so any other kid finds no key.
    /// </summary>
    public static Dictionary<string, string> Trusted => new() { ["test-1"] = Key.ExportSubjectPublicKeyInfoPem() };

    public static string Make(string product = "chordplayer", string m1 = "M1-HERE", string kid = "test-1",
        DateTime? expires = null)
    {
        // With no expiry the field is written as JSON null. Otherwise it uses the round-trip "O"
        // format.
        var payload = Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
        {
            ["kid"] = kid, ["lid"] = 7, ["aid"] = 9, ["product"] = product, ["edition"] = "full",
            ["editionName"] = "Full", ["licensee"] = "Test Person", ["machine"] = new { m1, m2 = "" },
            ["issued"] = "2026-01-01T00:00:00Z", ["expires"] = expires?.ToString("O"),
        }));
        var signed = LicenseToken.Prefix + "." + payload;
        // The signature covers the ASCII text of prefix and payload joined by a dot, in DER form.
        var sig = Key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        return signed + "." + Base64Url.Encode(sig);
    }

    /// A key of the right shape, with its check character: what a typo check lets through.
    public static string WellFormedKey(string body19 = "ABCDE12345FGHJK6789")
        => $"CPL-{body19[..5]}-{body19[5..10]}-{body19[10..15]}-{body19[15..]}{LicenseKey.CheckChar("CPL", body19)}";
}
