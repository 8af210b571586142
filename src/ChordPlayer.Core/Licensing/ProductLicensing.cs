namespace ChordPlayer.Licensing;

/// <summary>
/// This application's licence data: signing key(s), endpoints, and where the server lives.
/// This is the only place a Uri value for the licence server is written.
///
/// One environment variable, a development facility rather than configuration an end user
/// ever touches:
///
///   CHORDPLAYER_LICENSE_SERVER — redirect every server Uri to a development server.
/// </summary>
/// <param name="AppName">The title given in every error message this application raises.</param>
/// <param name="ProductCode">The <c>product</c> value sent to the server and named on every web page this application opens.</param>
/// <param name="KeyPrefix">The user-visible marker before an activation key.</param>
/// <param name="TrustedKeys">Public keys this build accepts, keyed by their key id.</param>
/// <param name="ApiBase">Protocol endpoint root — <c>verify</c>, <c>activate</c>, <c>deactivate</c>.</param>
/// <param name="BuyPage">Where checkout begins.</param>
/// <param name="ManagePage">Where a licence's devices are inspected and freed.</param>
/// <param name="OfflinePage">The web half of the offline activation round trip.</param>
public sealed record ProductLicensing(
    string AppName,
    string ProductCode,
    string KeyPrefix,
    IReadOnlyDictionary<string, string> TrustedKeys,
    Uri ApiBase,
    Uri BuyPage,
    Uri ManagePage,
    Uri OfflinePage)
{
    /// <summary>
    /// The price shown to the user.
    /// </summary>
    public const string PriceText = "$9.95";

    /// <summary>
    /// Days a trial may run before it requires a key.
    /// </summary>
    public const int TrialDays = 15;

    /// <summary>The site root this product talks to — directory-root, so every derived Uri ends in '/'.</summary>
    private static readonly Uri Site = new("https://licensing.example/licensing/");

    /// <summary>
    /// The site root: <c>CHORDPLAYER_LICENSE_SERVER</c> when set (a development server), otherwise
    /// <see cref="Site"/>. The trailing slash is enforced because
    /// <see cref="Uri"/>'s constructor resolves relative paths against it.
    /// </summary>
    private static Uri Base
    {
        // Base is re-read on every access, but Current reads it only during type initialisation,
        // so changing the variable later does not move the Uris in Current.
        get
        {
            // An empty value counts as unset, the same as an absent one.
            string? env = Environment.GetEnvironmentVariable("CHORDPLAYER_LICENSE_SERVER");
            // Without the added slash, the last path segment would be replaced during resolution:
            // a value ending in "/dev" would resolve "api/v1/" to the host's "/api/v1/" and drop
            // "dev". A value that is not an absolute Uri makes the Uri constructor throw while
            // Current is being built.
            return string.IsNullOrEmpty(env)
                ? Site
                : new Uri(env.EndsWith('/') ? env : env + "/");
        }
    }

    /// <summary>
    /// The settings this product's build ships with.
    /// </summary>
    public static ProductLicensing Current { get; } = new(
        AppName: "ChordPlayer",
        ProductCode: "chordplayer",
        KeyPrefix: "CPL",
        TrustedKeys: new Dictionary<string, string>
        {
            ["cpl-2026-1"] = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwhl6UbPtkg167eIHZFrlsGKZjPpt\nDZ8VFyiGTmsaZTptdzkzOmLR1lZEytBdxjNHv/hu54GOon4g/6qRJE5LAw==\n-----END PUBLIC KEY-----"
        },
        ApiBase: new Uri(Base, "api/v1/"),
        BuyPage: new Uri(Base, "buy.php?product=chordplayer"),
        ManagePage: new Uri(Base, "manage.php?product=chordplayer"),
        OfflinePage: new Uri(Base, "offline.php?product=chordplayer"));
}
