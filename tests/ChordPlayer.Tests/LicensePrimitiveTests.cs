/*
 * Checks the offline license pieces. LicenseKey.TryNormalize cleans up a typed key and verifies
 * its prefix, length and check character. LicenseToken.Check reports one LicenseProblem for each
 * way a three-part signed token can fail. MachineIdentity matches when either of its two
 * identifiers agrees.
 */
using ChordPlayer.Licensing;

namespace ChordPlayer.Tests;

public class LicensePrimitiveTests
{
    private static readonly MachineIdentity Here = new("M1-HERE", "");

    [Fact]
    public void TryNormalize_smooths_typing_and_catches_typos()
    {
        var key = TestTokens.WellFormedKey("ABCDE10345FGHJK6789");
        // The typed form adds padding spaces, lower case, lowercase l and capital O in place of
        // the digits 1 and 0, and an en dash for each hyphen; normalizing must undo all of them.
        var typed = " " + key.ToLowerInvariant().Replace("10", "lO").Replace("-", "–") + " ";

        Assert.True(LicenseKey.TryNormalize(typed, "CPL", out var normalized));
        Assert.Equal(key, normalized);

        var check = key[^1];
        // Moving the check character one place along the 32-symbol alphabet, wrapping at the end,
        // gives a key that differs only in its check.
        var wrongCheck = key[..^1] + LicenseKey.Alphabet[(LicenseKey.Alphabet.IndexOf(check) + 1) % 32];
        Assert.False(LicenseKey.TryNormalize(wrongCheck, "CPL", out _));
        Assert.False(LicenseKey.TryNormalize("XYZ" + key[3..], "CPL", out _));
        Assert.False(LicenseKey.TryNormalize(key[..^2], "CPL", out _));
    }

    [Fact]
    public void Check_accepts_only_a_genuine_token_for_this_product_and_machine()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        LicenseProblem Check(string? token) => LicenseToken.Check(token, "chordplayer", Here, TestTokens.Trusted, now).Trouble;

        var genuine = TestTokens.Make(expires: now.AddDays(1));
        var (info, trouble) = LicenseToken.Check(genuine, "chordplayer", Here, TestTokens.Trusted, now);
        Assert.Equal(LicenseProblem.None, trouble);
        Assert.Equal("Test Person", info!.Licensee);

        var parts = genuine.Split('.');
        var other = TestTokens.Make(product: "other").Split('.');
        // Putting another token's payload between this token's header and signature must fail on
        // the signature rather than be reported as the wrong product.
        Assert.Equal(LicenseProblem.BadSignature, Check(parts[0] + "." + other[1] + "." + parts[2]));
        Assert.Equal(LicenseProblem.BadSignature, Check(TestTokens.Make(kid: "unknown")));
        Assert.Equal(LicenseProblem.WrongProduct, Check(TestTokens.Make(product: "other")));
        Assert.Equal(LicenseProblem.OtherMachine, Check(TestTokens.Make(m1: "M1-THERE")));
        // An expiry equal to the current time already counts as expired.
        Assert.Equal(LicenseProblem.Expired, Check(TestTokens.Make(expires: now)));
        Assert.Equal(LicenseProblem.Malformed, Check("SIML1.bm90IGpzb24.AAAA"));
        Assert.Equal(LicenseProblem.Malformed, Check("SIML1.only-two"));
        Assert.Equal(LicenseProblem.Missing, Check(" "));
    }

    [Fact]
    public void Machines_match_on_either_identifier()
    {
        Assert.True(new MachineIdentity("a", "b").Matches(new("a", "x")));
        Assert.True(new MachineIdentity("a", "b").Matches(new("x", "b")));
        // Two empty second identifiers do not count as a match.
        Assert.False(new MachineIdentity("a", "").Matches(new("x", "")));
    }
}
