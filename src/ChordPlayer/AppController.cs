/*
 * Holds the settings, chord list, licence and MIDI player for one running copy and turns parsed
 * command options into window actions. The constructor loads settings and the chord list and
 * applies the sound settings. Initialize then starts the licence checks, and HandleCommand runs
 * each command, whether from the copy's own start or forwarded by a second copy. Edits are saved
 * through two restartable timers, and any pending chord save is written on Exit or Dispose.
 * ReplaceLibrary moves the Changed subscription whenever the chord list object is swapped.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using ChordPlayer.Audio;
using ChordPlayer.Core;
using ChordPlayer.Models;
using ChordPlayer.Services;
using ChordPlayer.Views;

namespace ChordPlayer;

/// <summary>
/// Owns the window, the settings, the chord list and the player, and carries out the
/// commands given on the command line or forwarded from a second copy.
/// </summary>
public sealed class AppController : IDisposable
{
    private readonly SettingsStore _store = new();
    private readonly ChordListStore _chordStore;
    /// <summary>
    /// Each SaveSoon restarts this timer, so a burst of changes less than 600 ms apart is written
    /// once, 600 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    private readonly DispatcherTimer _chordSaveTimer;
    private readonly DispatcherTimer _trialTimer;
    private MainWindow? _main;
    private SettingsWindow? _settingsWindow;
    private bool _exiting;

    public AppSettings Settings { get; }
    public MidiPlayer Player { get; } = new();
    public LicenseService License { get; }
    public ChordLibrary Library { get; private set; }
    public string SettingsPath => _store.FilePath;
    public string ChordListPath => _chordStore.FilePath;
    public bool IsPortable => _store.IsPortable;

    /// <summary>The chord list was replaced; refresh anything showing chords.</summary>
    public event Action? LibraryReplaced;

    /// <summary>Settings were saved; refresh anything displaying them.</summary>
    public event Action? SettingsChanged;

    public AppController()
    {
        // Settings must load first because LicenseService and ApplySound read them.
        Settings = _store.Load();
        License = new LicenseService(Settings, Save, VersionText);
        _chordStore = new ChordListStore(_store);
        Library = _chordStore.Load();
        // This subscription belongs to this particular library object; ReplaceLibrary moves it to
        // a new one.
        Library.Changed += SaveLibrarySoon;
        ApplySound();

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // Stopping in the tick makes the timer fire once per restart rather than every 600 ms.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Save(); };

        _chordSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _chordSaveTimer.Tick += (_, _) => { _chordSaveTimer.Stop(); _chordStore.Save(Library); };

        // Created here but started only in Initialize.
        _trialTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _trialTimer.Tick += (_, _) => License.RefreshTrial();
    }

    public void Initialize()
    {
        _trialTimer.Start();
        // The call is not awaited; RefreshLicenseAsync logs its own exceptions, so a failed check
        // does not escape.
        _ = RefreshLicenseAsync();
    }

    private async Task RefreshLicenseAsync()
    {
        try { await License.RefreshIfDueAsync(); }
        catch (Exception ex) { ErrorLog.Write("License refresh", ex); }
    }

    /// <summary>Arguments forwarded from a second copy to this running one, e.g. "--chord Am".</summary>
    public void HandleForwardedArgs(string[] args)
    {
        // Arguments that fail to parse are ignored, and the error text is dropped.
        if (CommandLine.TryParse(args, out var options, out _))
            HandleCommand(options, firstLaunch: false);
    }

    public void HandleCommand(CommandOptions options, bool firstLaunch)
    {
        if (options.Quit) { Exit(); return; }

        // The window takes focus unless --no-activate comes with a chord. For example, "--chord Am
        // --no-activate" shows it without focus, while "--no-activate" alone still activates.
        ShowMain(activate: !options.NoActivate || options.Chord is null);

        if (options.Chord is { } chord)
        {
            // --play passes true to force a strum; otherwise null leaves the choice to
            // ShowChordByName.
            _main?.ShowChordByName(chord, options.Play ? true : null);
        }
        if (options.ActivateKey is { } key)
            _ = ActivateFromCommandLineAsync(key);
        if (options.OpenSettings)
            ShowSettings();

        // A chord list load problem is reported on the first launch only, not again on each
        // forwarded command.
        if (firstLaunch && _chordStore.LoadProblem is { } problem)
            MessageBox.Show(_main, problem, "ChordPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async Task ActivateFromCommandLineAsync(string key)
    {
        var outcome = await License.ActivateAsync(key);
        if (outcome.Success)
        {
            if (_main is not null)
                MessageBox.Show(_main, outcome.Message, "ChordPlayer",
                                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            // On failure the licence page is opened first so the warning can be owned by the
            // Settings window.
            ShowSettings(SettingsWindow.LicensePage);
            MessageBox.Show(_settingsWindow, outcome.Message, "ChordPlayer",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ----------------------------------------------------------------- windows

    public void ShowMain(bool activate = true)
    {
        License.RefreshTrial();
        if (_main is null)
        {
            _main = new MainWindow(this);
            // Closing the main window ends the program; _main is cleared before Exit runs.
            _main.Closed += (_, _) => { _main = null; Exit(); };
        }

        if (activate) _main.ShowAndActivate();
        else _main.ShowWithoutActivating();
    }

    /// <summary>One Settings window, brought to the front if it's already open.</summary>
    public void ShowSettings(string? page = null)
    {
        License.RefreshTrial();
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(this);
            // Owned by the main window so it stays in front of it — but only while the main
            // window is on screen.
            if (_main?.IsVisible == true)
                _settingsWindow.Owner = _main;
            // Closing Settings always saves and raises SettingsChanged, so edits made there need
            // no separate save.
            _settingsWindow.Closed += (_, _) => { _settingsWindow = null; Save(); SettingsChanged?.Invoke(); };
            _settingsWindow.Show();
        }
        if (page != null)
            _settingsWindow.ShowPage(page);
        // A minimized window would stay hidden after Activate, so it is restored first.
        if (_settingsWindow.WindowState == WindowState.Minimized)
            _settingsWindow.WindowState = WindowState.Normal;
        _settingsWindow.Activate();
    }

    // ------------------------------------------------------------------- sound

    public void ApplySound()
    {
        Player.Program = Settings.ChordSound;
        Player.Volume = Settings.Volume;
        Player.StrumMs = Settings.StrumMs;
        Player.RingMs = Settings.RingMs;

        // An empty MidiOutput, or a name that is not among the current outputs, leaves -1 in
        // place.
        int deviceId = -1;                      // -1 = the default output
        var wanted = Settings.MidiOutput;
        if (!string.IsNullOrEmpty(wanted) &&
            MidiPlayer.Outputs().FirstOrDefault(o => o.Name == wanted) is var match && match.Name is not null)
        {
            deviceId = match.Id;
        }
        Player.ChangeDevice(deviceId);
    }

    // -------------------------------------------------------------- chord list

    private void SaveLibrarySoon()
    {
        // Stop then Start restarts the 400 ms wait, debouncing saves the same way as SaveSoon.
        _chordSaveTimer.Stop();
        _chordSaveTimer.Start();
    }

    private void ReplaceLibrary(ChordLibrary library)
    {
        // The old library is unsubscribed so its events no longer trigger saves.
        Library.Changed -= SaveLibrarySoon;
        Library = library;
        Library.Changed += SaveLibrarySoon;
        LibraryReplaced?.Invoke();
    }

    /// <summary>Bring back the built-in chord list and its file.</summary>
    public string? RestoreBuiltInChords()
    {
        // A pending save would write the old list over the restored file, so it is cancelled
        // first.
        _chordSaveTimer.Stop();
        var backup = _chordStore.RestoreBuiltIn(out var library);
        ReplaceLibrary(library);
        return backup;
    }

    public string? ReloadChords()
    {
        _chordSaveTimer.Stop();
        var library = _chordStore.Load();
        ReplaceLibrary(library);
        return _chordStore.LoadProblem;
    }

    public void ImportChords(string path)
    {
        // Import runs before anything changes, so if it throws, the timer and the current list are
        // left untouched.
        var library = ChordListStore.Import(path);
        _chordSaveTimer.Stop();
        // The stored file goes through RestoreBuiltIn, then Save overwrites it with the imported
        // list; the returned backup path is not passed on.
        _chordStore.RestoreBuiltIn(out _);
        _chordStore.Save(library);
        ReplaceLibrary(library);
    }

    public void ExportChords(string path) => ChordListStore.Export(Library, path);

    // -------------------------------------------------------------- persistence

    public void SaveSoon()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    public void Save() => _store.Save(Settings);

    public void ResetSettings()
    {
        var defaults = new AppSettings();
        defaults.EnsureDefaults();
        // Licence, usage and window placement are not preferences — leave them as they are
        foreach (var prop in typeof(AppSettings).GetProperties())
        {
            // Read-only properties and these named ones are skipped. Any other writable property
            // of AppSettings, including one added later, is reset to its default value.
            if (!prop.CanWrite || prop.Name is nameof(AppSettings.License) or nameof(AppSettings.LicenseKey)
                or nameof(AppSettings.LastLicenseCheck) or nameof(AppSettings.Usage)
                or nameof(AppSettings.InstallPromptDisabled)
                or nameof(AppSettings.WindowLeft) or nameof(AppSettings.WindowTop)
                or nameof(AppSettings.WindowWidth) or nameof(AppSettings.WindowHeight)
                or nameof(AppSettings.WindowMaximized))
                continue;
            // The values are copied as they are from the defaults object, which is not used again
            // afterwards.
            prop.SetValue(Settings, prop.GetValue(defaults));
        }
        ApplySound();
        Save();
        SettingsChanged?.Invoke();
    }

    public void Exit()
    {
        // Shutdown closes the main window, whose Closed handler calls Exit again; this flag stops
        // a second save and a second shutdown.
        if (_exiting) return;
        _exiting = true;
        _main?.SaveWindowPlacement();
        Save();
        // The timer is running only while a chord list change is still unsaved.
        if (_chordSaveTimer.IsEnabled)
        {
            _chordSaveTimer.Stop();
            _chordStore.Save(Library);
        }
        // Closing Settings here runs its Closed handler, which saves once more.
        _settingsWindow?.Close();
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        _saveTimer.Stop();
        _trialTimer.Stop();
        // After Exit has flushed, the timer is stopped, so this writes nothing a second time.
        if (_chordSaveTimer.IsEnabled)
        {
            _chordSaveTimer.Stop();
            _chordStore.Save(Library);
        }
        Player.Dispose();
    }

    // ----------------------------------------------------------------- version

    /// <summary>The running program's version, e.g. "2.0.1".</summary>
    public static string VersionText
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version;
            return v == null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
