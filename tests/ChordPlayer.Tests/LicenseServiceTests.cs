/*
 * Drives LicenseService against a local HTTP license server on a free loopback port. A key with a
 * bad check character fails before any request is made, and a well-formed key gets back the
 * server's refusal. Offline tokens that fail their check are refused. With no trial or license,
 * the free tier limits both chords and fingerings. UsageTracker counts trial days only forward. A
 * refused activation leaves the settings' License null and triggers no save.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using ChordPlayer.Core;
using ChordPlayer.Licensing;
using ChordPlayer.Models;
using ChordPlayer.Services;

namespace ChordPlayer.Tests;

public class LicenseServiceTests
{
    /// <summary>
    /// Chosen once for the whole run, so the module initializer and every server started in the
    /// tests use the same port.
    /// </summary>
    private static readonly int Port = FreePort();
    private readonly AppSettings _settings = new();
    private readonly LicenseService _license;
    private int _saves;

    /// Every test's license server is the stand-in on this machine, whatever ProductLicensing is first asked.
    [ModuleInitializer]
    internal static void PointAtTheStandIn() =>
        Environment.SetEnvironmentVariable("CHORDPLAYER_LICENSE_SERVER", $"http://127.0.0.1:{Port}/");

    /// <summary>
    /// The save callback only counts calls, so a test can assert that a refusal saved nothing.
    /// </summary>
    public LicenseServiceTests() => _license = new LicenseService(_settings, () => _saves++, "1.0.0");

    [Fact]
    public async Task A_mistyped_key_is_refused_before_any_request()
    {
        var key = TestTokens.WellFormedKey();

        // The last character becomes Z, or Y if it already is Z, so the check character always
        // changes and the local check fails; a null Server then shows that no request was made.
        var outcome = await _license.ActivateAsync(key[..^1] + (key[^1] == 'Z' ? 'Y' : 'Z'));

        Assert.False(outcome.Success);
        Assert.Null(outcome.Server);
        // The refusal message shows the expected key layout.
        Assert.Contains("CPL-XXXXX-XXXXX-XXXXX-XXXXX", outcome.Message);
    }

    [Fact]
    public async Task A_well_formed_key_reaches_the_server_and_its_refusal_is_shown()
    {
        using var server = LicenseServerStub.Start(Port);
        var key = TestTokens.WellFormedKey();

        // Lower case is accepted because the key is normalized before it is sent.
        var outcome = await _license.ActivateAsync(key.ToLowerInvariant());

        Assert.False(outcome.Success);
        Assert.Equal("unknown_key", outcome.Server!.Error);
        Assert.Contains(key, outcome.Message);
        Assert.False(_license.IsUnlocked);
        Assert.Null(_settings.License);
        Assert.Equal(0, _saves);
        Assert.False((await _license.DeactivateOtherAsync(key, 3)).Success);
    }

    [Fact]
    public void An_offline_license_that_does_not_check_out_is_refused()
    {
        foreach (var (token, problem) in new[]
                 {
                     ("SIML1.damaged.AAAA", LicenseProblem.Malformed),
                     (TestTokens.Make(m1: MachineId.For("chordplayer").M1), LicenseProblem.BadSignature),
                 })
        {
            var outcome = _license.ApplyOfflineLicense(token, TestTokens.WellFormedKey());
            Assert.False(outcome.Success);
            Assert.Equal(LicenseToken.Describe(problem), outcome.Message);
        }
        Assert.Null(_settings.License);
        Assert.False(_license.IsUnlocked);
    }

    [Fact]
    public void Without_a_trial_or_license_only_the_free_version_is_open()
    {
        // With fresh settings the trial already reads as over, so only free access remains.
        Assert.True(_license.TrialOver);
        Assert.False(_license.FullAccess);
        foreach (var name in new[] { "C", "F#m", "Bb7" })
            Assert.True(_license.CanUse(ChordSymbol.Parse(name)!));
        // Plain majors, minors and dominant 7ths are free here; major and minor sevenths, slash
        // chords and extended chords are locked.
        foreach (var name in new[] { "Cmaj7", "Am7", "Em/G", "C7b9#11" })
            Assert.False(_license.CanUse(ChordSymbol.Parse(name)!));
        // Only a chord's first fingering, index 0, is open.
        Assert.True(_license.CanUseFingering(0));
        Assert.False(_license.CanUseFingering(1));
        Assert.Contains("trial has ended", _license.StatusText());
    }

    [Fact]
    public void The_usage_record_counts_days_forward_only()
    {
        var start = new UsageData("2026-03-01", "2026-03-01", "m1");

        var later = UsageTracker.Touch(start, new DateTime(2026, 3, 15, 9, 0, 0));
        // The start day counts as day 1, so fourteen days later is day 15.
        Assert.Equal(15, UsageTracker.TrialDay(later));
        var setBack = UsageTracker.Touch(later, new DateTime(2026, 2, 1));
        // A clock set back returns the same record unchanged, so the trial cannot be rewound, and
        // the next real day still counts on to 16.
        Assert.Same(later, setBack);
        Assert.Equal(16, UsageTracker.TrialDay(UsageTracker.Touch(setBack, new DateTime(2026, 3, 16))));
        // A LastDay that is not a date makes TrialDay report Over.
        Assert.Equal(UsageTracker.Over, UsageTracker.TrialDay(start with { LastDay = "soon" }));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read back and then released so the
        // server can bind it later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
