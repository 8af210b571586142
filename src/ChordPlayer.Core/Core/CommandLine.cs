/*
 * Turns the program's argument list into a CommandOptions object and holds the help text shown to
 * users. TryParse walks the arguments once, left to right, normalising each switch name and
 * reading any value either from after '=' or from the next argument, and it returns false with a
 * message at the first bad one. IsEmpty tells whether any action switch was given; modifier
 * switches alone don't count.
 */
using ChordPlayer.Services;

namespace ChordPlayer.Core;

/// <summary>
/// What the command line asked the program to do.
/// </summary>
public sealed class CommandOptions
{
    /// <summary>Show this chord.</summary>
    public string? Chord { get; set; }

    /// <summary>Strum when the chord is shown, even with strumming on choosing off.</summary>
    public bool Play { get; set; }

    /// <summary>Don't take the focus from the program in front.</summary>
    public bool NoActivate { get; set; }

    /// <summary>--settings.</summary>
    public bool OpenSettings { get; set; }

    /// <summary>--quit — exit ChordPlayer.</summary>
    public bool Quit { get; set; }

    /// <summary>-h, --help.</summary>
    public bool ShowHelp { get; set; }

    /// <summary>--activate &lt;key&gt; — a license key.</summary>
    public string? ActivateKey { get; set; }

    /// <summary>--install — install or update ChordPlayer on this PC.</summary>
    public bool Install { get; set; }

    /// <summary>--uninstall — removes ChordPlayer from this PC.</summary>
    public bool Uninstall { get; set; }

    /// <summary>--quiet — used with --uninstall to skip questions.</summary>
    public bool Quiet { get; set; }

    /// <summary>--install-worker &lt;machine|user&gt;. Not a user command.</summary>
    public InstallScope? InstallWorker { get; set; }

    /// <summary>--no-desktop.</summary>
    public bool NoDesktop { get; set; }

    /// <summary>--uninstall-worker &lt;machine|user&gt;. Not a user command.</summary>
    public InstallScope? UninstallWorker { get; set; }

    /// <summary>--parent-pid &lt;id&gt;.</summary>
    public int? ParentPid { get; set; }

    /// <summary>Unknown switches, collected rather than rejected.</summary>
    public List<string> Ignored { get; } = [];

    /// <summary>
    /// Play, NoActivate, Quiet, NoDesktop, ParentPid and Ignored are left out, so "--play" or
    /// "--quiet" alone still leaves the options empty.
    /// </summary>
    public bool IsEmpty =>
        Chord is null && !OpenSettings && !Install && !Uninstall && !Quit && !ShowHelp
        && ActivateKey is null && InstallWorker is null && UninstallWorker is null;
}

/// <summary>
/// The command line, and the plain syntax it accepts.
///
/// <c>--flag</c>, <c>--flag value</c> and <c>--flag=value</c> all work.
/// </summary>
public static class CommandLine
{
    /// <summary>
    /// A raw string literal: the indentation before the closing quotes is stripped from every line.
    /// The worker, --parent-pid and --no-desktop switches that TryParse accepts are not listed.
    /// </summary>
    public const string HelpText = """
        ChordPlayer.exe [options]

              --chord <name>       Show a chord, e.g. --chord Em/G
              --play               With --chord: strum it, even if strumming on choosing is off
              --no-activate        With --chord: don't take the focus from the program you're in
              --settings           Open Settings
              --quit               Exit ChordPlayer
          -h, --help               Show this help

        License
              --activate <key>     Activate a license key on this PC

        Installation
              --install            Install or update ChordPlayer on this PC
              --uninstall          Remove it (add --quiet to skip questions)

        When ChordPlayer is already running, these commands go to the running copy.
        """;

    /// <summary>
    /// Options are filled in place, so on a false return they hold whatever was parsed before the
    /// failing argument. A switch given twice keeps its last value.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> args, out CommandOptions options, out string? error)
    {
        options = new();
        error = null;

        for (int i = 0; i < args.Count; i++)
        {
            string arg = args[i], flag = arg;
            string? inline = null;
            int eq = arg.IndexOf('=');
            // Only dash switches are split at the first '=': "--chord=Em/G" gives the flag
            // "--chord" and the inline value "Em/G", while "/chord=Em" stays whole and falls to
            // the default case.
            if (arg.StartsWith('-') && eq > 0) { flag = arg[..eq]; inline = arg[(eq + 1)..]; }

            // Returns the inline value if there is one; otherwise it consumes the next argument by
            // advancing i, so the loop won't read it again. It takes that argument even if it
            // looks like a switch, so "--chord --play" sets Chord to "--play", and it returns null
            // at the end of the list.
            string? Value()
            {
                if (inline is not null) return inline;
                return i + 1 < args.Count ? args[++i] : null;
            }

            // All leading dashes and slashes are removed and case is ignored, so -CHORD, --chord
            // and /chord match alike; a bare word such as "play" passes through unchanged and
            // matches too.
            flag = flag.TrimStart('-', '/').ToLowerInvariant();
            switch (flag)
            {
                case "chord":
                    string? chord = Value();
                    // An empty inline value ("--chord=") and a missing or blank value both fail
                    // here.
                    if (string.IsNullOrWhiteSpace(chord)) { error = "--chord needs a chord name, e.g. --chord Em/G."; return false; }
                    options.Chord = chord;
                    break;
                case "play": options.Play = true; break;
                case "no-activate": case "background": options.NoActivate = true; break;
                case "settings": options.OpenSettings = true; break;
                case "quit": case "exit": options.Quit = true; break;
                case "help": case "?": case "h": options.ShowHelp = true; break;

                case "activate":
                    string? key = Value();
                    if (string.IsNullOrWhiteSpace(key)) { error = "--activate needs a license key."; return false; }
                    options.ActivateKey = key; break;

                case "install": options.Install = true; break;
                case "uninstall": options.Uninstall = true; break;
                case "quiet": options.Quiet = true; break;
                case "no-desktop": options.NoDesktop = true; break;
                // Both worker switches share one parse: a missing value switches on null and hits
                // the _ arm. The error quotes the argument as typed.
                case "install-worker" or "uninstall-worker":
                    InstallScope? scope = Value()?.ToLowerInvariant() switch
                    {
                        "machine" => InstallScope.Machine,
                        "user" => InstallScope.User,
                        _ => null,
                    };
                    if (scope is null) { error = arg + " needs machine or user."; return false; }
                    if (flag == "install-worker") options.InstallWorker = scope;
                    else options.UninstallWorker = scope;
                    break;
                case "parent-pid":
                    // int.TryParse returns false on null, so a trailing --parent-pid with no value
                    // also ends here.
                    if (!int.TryParse(Value(), out int pid))
                    { error = "--parent-pid needs a process id."; return false; }
                    options.ParentPid = pid;
                    break;

                default:
                    // Unknown switches are tolerated and kept in Ignored, but an unknown bare
                    // word, such as a chord name given without --chord, is an error.
                    if (arg.StartsWith('-') || arg.StartsWith('/')) options.Ignored.Add(arg);
                    else { error = $"Unknown option \"{arg}\"."; return false; }
                    break;
            }
        }

        return true;
    }
}
