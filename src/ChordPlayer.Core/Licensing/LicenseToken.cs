using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ChordPlayer.Licensing;

/// The contents of an activation: which license and activation it is, the product,
/// the edition and its rank, the licensee, a hint of the key, the machine it is bound
/// to, and when it was issued and when it expires.
public sealed record LicenseInfo(
    string Kid, long LicenseId, long ActivationId,
    string Product, string Edition, string EditionName, int Rank,
    string Licensee, string KeyHint, MachineIdentity Machine,
    DateTime IssuedUtc, DateTime? ExpiresUtc);

/// The saved activation token.
/// It has three parts separated by dots:
///   1. the prefix Prefix;
///   2. the payload, a base64url-encoded JSON object;
///   3. a base64url-encoded ECDSA signature over "prefix.payload". The signature uses
///      SHA-256 and DER format.
///
/// The signature is checked against the trusted public key (PEM) named by the
/// payload's "kid". After that, the product, the machine and the expiry are checked.
public static class LicenseToken
{
    public const string Prefix = "SIML1";

    public static (LicenseInfo? Info, LicenseProblem Trouble) Check(
        string? token, string product, MachineIdentity here,
        IReadOnlyDictionary<string, string> trustedKeys, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(token))
            return (null, LicenseProblem.Missing);

        // A token with an extra or missing dot is Malformed.
        var parts = token.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
            return (null, LicenseProblem.Malformed);

        LicenseInfo info;
        byte[] sig;
        string publicKeyPem;
        try
        {
            // A bad encoding, a missing field or a value of the wrong JSON kind becomes Malformed.
            // Any other exception is not caught here.
            sig = Base64Url.Decode(parts[2]);
            using var doc = JsonDocument.Parse(Base64Url.Decode(parts[1]));
            info = Read(doc.RootElement);
        }
        catch (Exception ex) when (ex is FormatException or JsonException
            or KeyNotFoundException or InvalidOperationException)
        {
            return (null, LicenseProblem.Malformed);
        }

        // The kid is read before the signature is verified. It only selects the key, and an
        // unknown kid is reported as BadSignature.
        if (!trustedKeys.TryGetValue(info.Kid, out publicKeyPem))
            return (null, LicenseProblem.BadSignature);  // unknown key id — can't be one of ours

        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportFromPem(publicKeyPem);
            // The signed data is the first two parts exactly as they appear in the token. The
            // payload is never re-encoded.
            var data = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.Rfc3279DerSequence))
                return (null, LicenseProblem.BadSignature);
        }

        // These checks run only after the signature has passed. OtherMachine and Expired still
        // return the info, so it can be shown; WrongProduct does not.
        if (info.Product != product)
            return (null, LicenseProblem.WrongProduct);
        if (!info.Machine.Matches(here))
            return (info, LicenseProblem.OtherMachine);
        var now = nowUtc ?? DateTime.UtcNow;
        // An expiry equal to now counts as expired. A token without an expiry never expires.
        if (info.ExpiresUtc is { } exp && exp <= now)
            return (info, LicenseProblem.Expired);

        return (info, LicenseProblem.None);
    }

    private static LicenseInfo Read(JsonElement p)
    {
        var machine = p.GetProperty("machine");
        // An absent, null or non-string "expires" means no expiry.
        DateTime? expires = p.TryGetProperty("expires", out var e) && e.ValueKind == JsonValueKind.String
            ? ParseUtc(e.GetString()!) : null;
        // When they are absent, rank defaults to 1, and keyHint and m2 default to empty.
        return new LicenseInfo(
            p.GetProperty("kid").GetString()!,
            p.GetProperty("lid").GetInt64(),
            p.GetProperty("aid").GetInt64(),
            p.GetProperty("product").GetString()!,
            p.GetProperty("edition").GetString()!,
            p.GetProperty("editionName").GetString() ?? "",
            p.TryGetProperty("rank", out var r) ? r.GetInt32() : 1,
            p.GetProperty("licensee").GetString() ?? "",
            p.TryGetProperty("keyHint", out var h) ? h.GetString() ?? "" : "",
            new MachineIdentity(machine.GetProperty("m1").GetString() ?? "",
                                machine.TryGetProperty("m2", out var m2) ? m2.GetString() ?? "" : ""),
            ParseUtc(p.GetProperty("issued").GetString()!),
            expires);
    }

    // A timestamp without an offset is taken as UTC; the result is always UTC.
    private static DateTime ParseUtc(string s)
        => DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.AdjustToUniversal
                          | System.Globalization.DateTimeStyles.AssumeUniversal);

    /// A message for the user describing the problem. It is empty when there is nothing to report.
    public static string Describe(LicenseProblem p) => p switch
    {
        LicenseProblem.Missing      => "",
        LicenseProblem.Malformed    => "The saved license is damaged.",
        LicenseProblem.BadSignature => "The saved license isn't a genuine Larkspur Audio license.",
        LicenseProblem.WrongProduct => "The saved license is for a different program.",
        LicenseProblem.OtherMachine => "The saved license belongs to a different computer. Activate your key on this one.",
        LicenseProblem.Expired      => "The saved license has expired.",
        _ => "",
    };
}
