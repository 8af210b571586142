using System.Net.Http.Json;
using System.Text.Json;
using ChordPlayer.Core;
using ChordPlayer.Licensing;
using ChordPlayer.Models;

namespace ChordPlayer.Services;

/// <summary>An activation of a key, as the license server lists it.</summary>
public sealed record RemoteActivation(long Aid, string? MachineName, DateTime ActivatedUtc, DateTime LastSeenUtc);

/// <summary>The license server's reply: a token when it activated, else an error code and a message for the
/// user. A <c>machine_limit</c> error lists the key's <see cref="Activations"/>.</summary>
public sealed class LicenseReply
{
    public bool Ok { get; init; }
    public string? Token { get; init; }
    public string? Error { get; init; }
    public string? Message { get; init; }
    public IReadOnlyList<RemoteActivation> Activations { get; init; } = [];
}

/// <summary>How a license action went, in words for the user, with the server's reply when there was one.</summary>
public sealed record LicenseOutcome(bool Success, string Message, LicenseReply? Server = null);

/// <summary>
/// The trial, the saved license and its activation with the license server, and what the free version may
/// use: major, minor and 7th chords in every key, no slash chords, and the first fingering of each chord.
/// </summary>
public sealed class LicenseService(AppSettings settings, Action save, string version)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>How often a saved activation is checked with the server.</summary>
    private static readonly TimeSpan VerifyEvery = TimeSpan.FromDays(7);

    private const string Unreachable =
        "The license server couldn't be reached. Check the internet connection and try again, or activate offline.";

    private string? _checkedToken;
    private (LicenseInfo? Info, LicenseProblem Trouble) _saved = (null, LicenseProblem.Missing);

    /// <summary>The license or the trial changed.</summary>
    public event Action? Changed;

    public ProductLicensing Product => ProductLicensing.Current;

    /// <summary>The saved license, when it is genuine, for this product and this machine, and current.</summary>
    public LicenseInfo? License => Saved.Trouble == LicenseProblem.None ? Saved.Info : null;

    public bool IsUnlocked => License is not null;

    /// <summary>The trial's day as <see cref="RefreshTrial"/> last counted it; over until it has counted.</summary>
    public int TrialDay { get; private set; } = UsageTracker.Over;

    public bool TrialOver => TrialDay > ProductLicensing.TrialDays;

    public bool FullAccess => IsUnlocked || !TrialOver;

    public bool CanUse(ChordSymbol chord) => FullAccess || chord.Bass is null && chord.Suffix is "" or "m" or "7";

    public bool CanUseFingering(int index) => FullAccess || index == 0;

    private MachineIdentity Here => MachineId.For(Product.ProductCode);

    private (LicenseInfo? Info, LicenseProblem Trouble) Saved
    {
        get
        {
            if (_checkedToken != settings.License
                || _saved.Trouble == LicenseProblem.None && _saved.Info?.ExpiresUtc <= DateTime.UtcNow)
            {
                _saved = LicenseToken.Check(settings.License, Product.ProductCode, Here, Product.TrustedKeys);
                _checkedToken = settings.License;
            }
            return _saved;
        }
    }

    /// <summary>Counts today in the sealed usage record, starting it on the first run.</summary>
    public void RefreshTrial()
    {
        var m1 = Here.M1;
        int day;
        if (string.IsNullOrEmpty(settings.Usage))
        {
            settings.Usage = UsageTracker.NewRecord(m1, DateTime.Now);
            save();
            day = 1;
        }
        else if (UsageTracker.Open(settings.Usage, m1) is { } record)
        {
            var touched = UsageTracker.Touch(record, DateTime.Now);
            if (!ReferenceEquals(touched, record))
            {
                settings.Usage = UsageTracker.Seal(touched);
                save();
            }
            day = UsageTracker.TrialDay(touched);
        }
        else day = UsageTracker.Over;   // a record that isn't this machine's, or was tampered with

        if (day == TrialDay) return;
        TrialDay = day;
        Changed?.Invoke();
    }

    /// <summary>Checks a saved activation with the server when it is due. A refused one is removed; a server
    /// that can't be reached changes nothing.</summary>
    public async Task RefreshIfDueAsync()
    {
        if (License is not { } license || settings.LastLicenseCheck + VerifyEvery > DateTime.UtcNow) return;
        var reply = await PostAsync("verify", Request(settings.LicenseKey ?? license.KeyHint, license.ActivationId));
        if (reply is null) return;
        if (!reply.Ok) Forget();
        else if (reply.Token is not null) Keep(reply.Token, null, reply);
        else
        {
            settings.LastLicenseCheck = DateTime.UtcNow;
            save();
        }
    }

    public async Task<LicenseOutcome> ActivateAsync(string key)
    {
        if (!LicenseKey.TryNormalize(key, Product.KeyPrefix, out var normalized)) return BadKey();
        var reply = await PostAsync("activate", Request(normalized));
        if (reply is null) return new(false, Unreachable);
        if (!reply.Ok || reply.Token is null) return new(false, reply.Message ?? "The license server refused the key.", reply);
        return Keep(reply.Token, normalized, reply);
    }

    /// <summary>Frees the key's activation on another computer.</summary>
    public async Task<LicenseOutcome> DeactivateOtherAsync(string key, long aid)
    {
        if (!LicenseKey.TryNormalize(key, Product.KeyPrefix, out var normalized)) return BadKey();
        var reply = await PostAsync("deactivate", Request(normalized, aid));
        if (reply is null) return new(false, Unreachable);
        return new(reply.Ok, reply.Message ?? (reply.Ok ? "Deactivated." : "The license server refused."), reply);
    }

    public async Task<LicenseOutcome> DeactivateThisPcAsync()
    {
        if (License is not { } license) return new(false, $"{Product.AppName} isn't activated on this computer.");
        var reply = await PostAsync("deactivate", Request(settings.LicenseKey ?? license.KeyHint, license.ActivationId));
        if (reply is null) return new(false, Unreachable);
        if (!reply.Ok) return new(false, reply.Message ?? "The license server refused.", reply);
        Forget();
        return new(true, $"{Product.AppName} is deactivated on this computer. Your key can be activated on another one.", reply);
    }

    /// <summary>Saves a license pasted from the offline page, once it checks out.</summary>
    public LicenseOutcome ApplyOfflineLicense(string token, string key) =>
        Keep(token.Trim(), LicenseKey.TryNormalize(key, Product.KeyPrefix, out var normalized) ? normalized : null, null);

    /// <summary>What the offline page needs: the product, the key and this machine's identity, base64url.</summary>
    public string RequestCode() => Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(new
    {
        product = Product.ProductCode, key = settings.LicenseKey ?? "", machine = new { m1 = Here.M1, m2 = Here.M2 },
        machineName = Environment.MachineName,
    }));

    /// <summary>The License page's words for the current state.</summary>
    public string StatusText()
    {
        if (License is { } license)
            return $"Licensed to {license.Licensee} ({license.EditionName})"
                   + (license.ExpiresUtc is { } expires ? $", until {expires.ToLocalTime():d}." : ".");
        var state = TrialOver
            ? "The free trial has ended. The free version keeps major, minor and 7th chords in every key; "
              + $"the full version ({ProductLicensing.PriceText}) unlocks everything."
            : $"Free trial: day {TrialDay} of {ProductLicensing.TrialDays}. Everything works until it ends.";
        var problem = LicenseToken.Describe(Saved.Trouble);
        return problem.Length == 0 ? state : problem + " " + state;
    }

    private LicenseOutcome BadKey() => new(false,
        $"That isn't a {Product.AppName} license key. Check it: it looks like {Product.KeyPrefix}-XXXXX-XXXXX-XXXXX-XXXXX.");

    /// <summary>Checks a token and saves it as this machine's license.</summary>
    private LicenseOutcome Keep(string token, string? key, LicenseReply? reply)
    {
        var (info, trouble) = LicenseToken.Check(token, Product.ProductCode, Here, Product.TrustedKeys);
        if (trouble != LicenseProblem.None)
            return new(false, LicenseToken.Describe(trouble) is { Length: > 0 } problem ? problem : "Paste the license first.", reply);
        settings.License = token;
        settings.LicenseKey = key ?? settings.LicenseKey;
        settings.LastLicenseCheck = DateTime.UtcNow;
        save();
        Changed?.Invoke();
        return new(true, $"{Product.AppName} is activated, licensed to {info!.Licensee}. Thank you!", reply);
    }

    private void Forget()
    {
        settings.License = null;
        settings.LastLicenseCheck = null;
        save();
        Changed?.Invoke();
    }

    private object Request(string key, long? aid = null) => new
    {
        key, product = Product.ProductCode, machine = new { m1 = Here.M1, m2 = Here.M2 },
        machineName = Environment.MachineName, version, aid,
    };

    private async Task<LicenseReply?> PostAsync(string action, object request)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(Product.ApiBase, action), request, Json);
            return await response.Content.ReadFromJsonAsync<LicenseReply>(Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            ErrorLog.Write("License server, " + action, ex);
            return null;
        }
    }
}
