/*
 * Runs the main chord window. It holds one current chord and a list of fingerings for it: the
 * chord list's own fingerings come first, and generated suggestions follow. Every chord change
 * goes through ShowChord, which rebuilds that list, re-selects the root, type, variation and bass
 * pickers, refreshes the info panel and selects a fingering. Code that changes a list's items or
 * selection sets _syncing first, so the SelectionChanged handlers react only to the user. Edits on
 * the fretboard set _edited, which stops sent or typed chords and fingering switches from silently
 * dropping unsaved work. License checks set _locked, which blanks the fretboard, disables editing
 * and silences playback.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ChordPlayer.Audio;
using ChordPlayer.Controls;
using ChordPlayer.Core;
using ChordPlayer.Licensing;
using ChordPlayer.Models;
using ChordPlayer.Services;
using Microsoft.Win32;

namespace ChordPlayer.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Supplies the settings, chord library, player and license, and saves changes through
    /// SaveSoon.
    /// </summary>
    private readonly AppController _c;
    /// <summary>
    /// Delays applying typed text: each keystroke restarts it, so the name is parsed only after
    /// typing pauses. Enter and the Find button stop it and apply at once, with sound.
    /// </summary>
    private readonly DispatcherTimer _findTimer;

    // Current chord and its fingerings. The first _libCount are the ones in the chord list;
    // the rest are suggestions ChordPlayer worked out itself.
    private ChordSymbol _chord = ChordSymbol.Parse("C")!;
    /// <summary>
    /// Indices 0 to _libCount-1 are chord-list fingerings and the rest are suggestions; BuildShapes
    /// replaces the whole list.
    /// </summary>
    private List<Fingering> _shapes = [];
    /// <summary>
    /// What the fretboard holds. It matches _shapes[_index] unless _edited is set.
    /// </summary>
    private Fingering _current = Fingering.Empty;
    /// <summary>
    /// The type group the user last picked. SyncSelectors keeps a chord type under this group when
    /// the type is listed there, instead of jumping to the type's own group.
    /// </summary>
    private ChordQuality? _quality;
    private int _libCount;
    /// <summary>
    /// Selected position in _shapes, never negative, and also saved as the last fingering.
    /// </summary>
    private int _index;
    /// <summary>
    /// True when _current differs from the selected shape. While set, sent chords and the find
    /// timer leave the fretboard alone, and switching fingerings asks to save first.
    /// </summary>
    private bool _edited;
    /// <summary>
    /// Raised around programmatic selection changes so the SelectionChanged handlers return early;
    /// without it, setting SelectedIndex would re-enter ShowChord or play sound.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Set by ApplyAccess when the license allows neither this chord nor this fingering index; the
    /// fretboard then shows nothing and SoundingStrings returns no strings.
    /// </summary>
    private bool _locked;

    // The roots in pitch-class order, starting from A: A A♯ B C C♯ D D♯ E F F♯ G G♯.
    private static readonly int[] RootOrder = [9, 10, 11, 0, 1, 2, 3, 4, 5, 6, 7, 8];

    /// <summary>
    /// Native call that ShowWithoutActivating uses to restore a minimized window with an explicit
    /// show command.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    /// <summary>
    /// InitializeComponent must run before any named control is touched. The pickers are built
    /// before the first ShowChord because SyncSelectors does nothing while RootList or TypeList has
    /// no items.
    /// </summary>
    public MainWindow(AppController controller)
    {
        InitializeComponent();
        _c = controller;

        RestoreWindowPlacement();

        // The tick stops the timer, so it fires once per pause, and applies the text with play:
        // false.
        _findTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        _findTimer.Tick += (_, _) => { _findTimer.Stop(); ApplyFindText(play: false); };

        Fretboard.FingeringEdited += Fretboard_FingeringEdited;
        // Strings struck on the fretboard go through PluckString, which does nothing when the
        // chord is locked or the string is muted.
        Fretboard.StringStruck += (s, velocity) => PluckString(s, velocity, animate: false);
        Fretboard.PickCursor = LoadPickCursor();

        // A string the player sounds (a strum, a pluck, or Play this chord elsewhere) also plucks
        // in the picture.
        Action<int, int> sounded = (s, velocity) =>
            Dispatcher.BeginInvoke(() => Fretboard.Vibrate(s, velocity / 115.0));
        // BeginInvoke queues the vibration on the window's dispatcher, so the player may raise
        // this event from any thread. The handler is kept in a local so the same delegate can be
        // removed on Closed.
        _c.Player.StringSounded += sounded;

        // Each instrument gets both a combo entry and a checkable menu item, with the program
        // number in Tag; SelectSoundUi and the handlers read Tag back as an int.
        foreach (var instrument in MidiPlayer.Instruments)
        {
            SoundCombo.Items.Add(new ComboBoxItem { Content = instrument.Name, Tag = instrument.Program });
            var item = new MenuItem { Header = instrument.Name, Tag = instrument.Program, IsCheckable = true };
            // The lambda captures this item, so each click passes its own program number.
            item.Click += (_, _) => ChooseSound((int)item.Tag);
            SoundMenu.Items.Add(item);
        }

        // Events on controller-owned objects; the Closed handler below removes the same handlers,
        // so a closed window stops receiving them.
        License.Changed += OnLicenseChanged;
        _c.SettingsChanged += OnSettingsChanged;
        _c.LibraryReplaced += OnLibraryReplaced;
        _c.Library.Changed += OnLibraryEdited;
        Closed += (_, _) =>
        {
            License.Changed -= OnLicenseChanged;
            _c.SettingsChanged -= OnSettingsChanged;
            _c.LibraryReplaced -= OnLibraryReplaced;
            _c.Library.Changed -= OnLibraryEdited;
            _c.Player.StringSounded -= sounded;
        };

        // The UniformGrid inside the variation list only exists after layout, so the column count
        // is also re-fitted on every resize.
        VariationList.SizeChanged += (_, _) => FitVariationColumns();
        S.PropertyChanged += OnSettingChanged;
        Closed += (_, _) => S.PropertyChanged -= OnSettingChanged;

        ApplyViewSettings();
        BuildRootList();
        BuildTypeList();
        RefreshLicenseUi();

        // Falls back to C when the saved name no longer parses; ShowChord clamps the saved
        // fingering index to the rebuilt list.
        var chord = ChordSymbol.Parse(S.LastChord) ?? ChordSymbol.Parse("C")!;
        ShowChord(chord, S.LastFingering);
    }

    private AppSettings S => _c.Settings;
    private LicenseService License => _c.License;

    /// <summary>
    /// A minimized window goes back to maximized or normal according to the saved maximized flag
    /// before it is activated.
    /// </summary>
    public void ShowAndActivate()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized)
            WindowState = S.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
        Activate();
    }

    // Shows the window without taking over the screen: used when a chord arrives while the app
    // is already open, so it doesn't steal focus from the work in progress.
    public void ShowWithoutActivating()
    {
        // ShowActivated is turned off only for this first Show and turned back on, so later Show
        // calls activate as usual.
        if (!IsVisible) { ShowActivated = false; Show(); ShowActivated = true; }
        if (WindowState == WindowState.Minimized)
            ShowWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                S.WindowMaximized ? 3 /* SW_SHOWMAXIMIZED */ : 4 /* SW_SHOWNOACTIVATE */);
    }

    /// <summary>
    /// Size is always restored. Position is restored only when it passes the on-screen test below;
    /// otherwise the window is centred.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        Width = S.WindowWidth;
        Height = S.WindowHeight;

        // Only put it back where it was if that spot is still on a screen. Wake-ups, monitor
        // changes and docking all shuffle the virtual screen around.
        if (S.WindowLeft is { } left && S.WindowTop is { } top
            && new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                .Contains(new Point(left + 80, top + 40)))
        {
            // The tested point is 80 px right of and 40 px below the saved corner, so part of the
            // title bar must be on screen. With the virtual screen starting at 0, a saved left of
            // −50 tests x = 30 and is kept, while −100 tests −20 and the window is centred.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left;
            Top = top;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        if (S.WindowMaximized) WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// When maximized or minimized, Left/Top/Width/Height describe that state, so RestoreBounds
    /// supplies the normal-size bounds instead.
    /// </summary>
    public void SaveWindowPlacement()
    {
        var rect = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        // Skips empty or infinite bounds and keeps the previously saved values.
        if (rect.Width > 0 && !double.IsInfinity(rect.Width))
        {
            S.WindowLeft = rect.Left;
            S.WindowTop = rect.Top;
            S.WindowWidth = rect.Width;
            S.WindowHeight = rect.Height;
        }
        S.WindowMaximized = WindowState == WindowState.Maximized;
    }

    /// <summary>
    /// Records placement and silences the player before the window goes away.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        SaveWindowPlacement();
        _c.Player.Stop();
        base.OnClosing(e);
    }

    /// <summary>
    /// Returns null when the embedded "Pick.cur" resource is missing or fails to load; a failure is
    /// logged, not shown to the user.
    /// </summary>
    private static Cursor? LoadPickCursor()
    {
        try
        {
            using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Pick.cur");
            return stream == null ? null : new Cursor(stream);
        }
        catch (Exception ex) { ErrorLog.Write("Loading the pick cursor", ex); return null; }
    }

    // ---------------------------------------------------------------
    // Display settings (Labels menu)
    // ---------------------------------------------------------------

    private void ApplyViewSettings()
    {
        // Pushes the display settings to the fretboard and re-checks the menu items from the
        // settings. It runs after every related change, so the menus stay correct even when a
        // setting changes elsewhere.
        Fretboard.Labels = S.Labels;
        Fretboard.LeftHanded = S.LeftHanded;
        Fretboard.FretCount = S.FretsShown;
        Fretboard.ShowChordTones = S.ShowChordTones;
        Fretboard.PickCursor = S.PickCursor ? LoadPickCursor() : null;

        LabelFingers.IsChecked = S.Labels == DotLabels.Fingers;
        LabelNotes.IsChecked = S.Labels == DotLabels.Notes;
        LabelIntervals.IsChecked = S.Labels == DotLabels.Intervals;
        LabelNone.IsChecked = S.Labels == DotLabels.None;
        TonesMenu.IsChecked = S.ShowChordTones;
        SharpsMenu.IsChecked = S.Sharps;
        LeftMenu.IsChecked = S.LeftHanded;
        PlayChosenMenu.IsChecked = S.PlayWhenChosen;
        SelectSoundUi();
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(S.Labels):
            case nameof(S.ShowChordTones):
                ApplyViewSettings();
                break;
            // Handedness is baked into each list item, and the suggestion search uses max(12,
            // FretsShown), so the shapes are rebuilt. Replacing ItemsSource drops the selection,
            // so _index is re-selected under _syncing.
            case nameof(S.LeftHanded):
            case nameof(S.FretsShown):
                ApplyViewSettings();
                BuildShapes();
                _syncing = true;
                FingeringList.SelectedIndex = _index;
                _syncing = false;
                break;
            // Only the root chips' spelling changes here; Sharps_Click respells the current chord
            // itself.
            case nameof(S.Sharps):
                SharpsMenu.IsChecked = S.Sharps;
                BuildRootList();
                break;
            case nameof(S.ChordSound):
                SelectSoundUi();
                break;
        }
    }

    /// <summary>
    /// Re-shows the same chord and index, passing the unsaved fingering along when there is one, so
    /// a settings change never discards an edit.
    /// </summary>
    private void OnSettingsChanged()
    {
        // Right after changing how chords are spelled or where the frets start, everything
        // built from the old setting needs rebuilding.
        ApplyViewSettings();
        BuildRootList();
        ShowChord(_chord, _index, keep: _edited ? _current : null);
    }

    // ---------------------------------------------------------------
    // Choosing a chord
    // ---------------------------------------------------------------

    // Called when a chord name is sent to the app. play: null means follow the
    // "Play chosen chords" setting; true/false override it.
    public void ShowChordByName(string name, bool? play = null)
    {
        // A name that doesn't parse goes into the find box, whose timer then reports it as
        // unknown.
        var chord = ChordSymbol.Parse(name);
        if (chord is null) { FindBox.Text = name; return; }

        bool shouldPlay = play ?? S.PlayWhenChosen;
        // With unsaved edits, the sent chord can still be heard through PlayChordSound, but the
        // screen and the edit stay as they are.
        if (_edited)
        {
            // Don't throw away fingerings the user is working on just because a chord was sent here.
            if (shouldPlay) PlayChordSound(chord);
            StatusRun.Text = chord.Display + " was sent here. Save or undo your changes to this fingering to see it. ";
            return;
        }
        ShowChord(chord);
        if (!shouldPlay) return;
        // A locked chord has an empty fretboard, so Strum would sound nothing; PlayChordSound
        // plays the chord's first fingering without showing it.
        if (_locked) PlayChordSound(chord); else Strum(StrumDirection.Down);
    }

    // Plays the library's first fingering of a chord (or, for an untabbed one, a voicing
    // ChordPlayer works out) without changing what's on screen.
    private void PlayChordSound(ChordSymbol chord)
    {
        // Uses the chord list's first fingering, and only when there is none, the first voicing
        // VoicingFinder returns; when neither exists, nothing plays.
        var first = _c.Library.Find(chord)?.Fingerings.FirstOrDefault()
            ?? VoicingFinder.Find(chord, 1, 15).FirstOrDefault();
        if (first is null) return;
        // Muted strings (NoteOn null) are left out; each sounding string is sent as its index and
        // note.
        _c.Player.Strum(Enumerable.Range(0, Fingering.StringCount).Where(s => first.NoteOn(s) != null)
            .Select(s => (s, first.NoteOn(s)!.Value)).ToList());
    }

    /// <summary>
    /// The entry point for every chord change. BuildShapes must come before SyncSelectors and
    /// UpdateChordInfo, because both read _shapes and _libCount.
    /// </summary>
    private void ShowChord(ChordSymbol chord, int index = 0, bool play = false, Fingering? keep = null)
    {
        _chord = chord;
        BuildShapes();
        SyncSelectors();
        UpdateChordInfo();

        if (keep != null)
        {
            // If the kept shape already appears among this chord's fingerings, it is selected
            // normally and no longer counts as an edit.
            var at = _shapes.IndexOf(keep);
            if (at >= 0) SelectFingering(at, play);
            else
            {
                // A fingering the user made for this chord: keep showing it (unsaved) and let
                // them decide whether to add it to their list.
                SelectFingering(Math.Clamp(index, 0, Math.Max(0, _shapes.Count - 1)), play: false);
                // Set after SelectFingering, which clears _edited and loads the listed shape;
                // these lines put the user's shape back on top of it.
                _current = keep;
                _edited = true;
                Fretboard.Fingering = _locked ? Fingering.Empty : keep;
                UpdateEditState();
                UpdateFingeringInfo();
            }
        }
        else SelectFingering(Math.Clamp(index, 0, Math.Max(0, _shapes.Count - 1)), play);

        // Remembered so the next start reopens this chord.
        S.LastChord = chord.Name;
        _c.SaveSoon();
        Title = chord.Display + " – ChordPlayer";
    }

    // The library's fingerings come first (they are what gets sounded by default) and the
    // suggestions ChordPlayer worked out follow.
    private void BuildShapes()
    {
        // Worked example: 4 chord-list fingerings give a limit of 5. The finder is asked for 7,
        // copies of chord-list fingerings are dropped and 5 are kept, so the list holds up to 9
        // shapes. With none in the list, the limit is 8 and 10 are asked for.
        var library = _c.Library.Find(_chord)?.Fingerings ?? [];
        // The more fingerings the chord list already has, the fewer suggestions are added.
        var suggestionLimit = library.Count >= 6 ? 3 : library.Count >= 3 ? 5 : 8;
        // The two extra candidates leave room for up to two duplicates of chord-list fingerings
        // without falling short of the limit.
        var suggested = VoicingFinder.Find(_chord, suggestionLimit + 2, Math.Max(12, S.FretsShown))
            .Where(f => !library.Contains(f)).Take(suggestionLimit);
        _shapes = library.Concat(suggested).ToList();
        _libCount = library.Count;

        var items = new List<FingeringItem>();
        for (int i = 0; i < _shapes.Count; i++)
        {
            var f = _shapes[i];
            // Chord-list fingerings are numbered from 1 in their captions; suggestions carry no
            // number.
            bool worked = i >= _libCount;
            var caption = worked ? "Suggested, " + Where(f) : $"{i + 1} · {Where(f)}";
            items.Add(new FingeringItem
            {
                Fingering = f, RootPitch = _chord.RootPitch, LeftHanded = S.LeftHanded,
                Caption = caption,
                ToolTip = f.Format() + (worked ? "  ·  worked out by ChordPlayer"
                    : f.Style == "Mine" ? "  ·  yours" : "  ·  " + f.Style + " (from the chord list)"),
                Locked = !License.CanUse(_chord) || !License.CanUseFingering(i),
            });
        }
        // Replacing ItemsSource can raise SelectionChanged, which must not be taken as a user
        // choice.
        _syncing = true;
        FingeringList.ItemsSource = items;
        _syncing = false;
    }

    /// <summary>
    /// Short position caption. An empty shape reads "no notes", a shape with a barre reads "barre
    /// N", and a shape whose highest fret is 4 or less reads "open". Anything else reads "fret"
    /// plus its lowest fret, so a shape on frets 5–7 without a barre reads "fret 5".
    /// </summary>
    private static string Where(Fingering f)
    {
        if (f.IsEmpty) return "no notes";
        var (_, barre, _) = f.SuggestFingers();
        if (barre is { } b) return $"barre {b.Fret}";
        return f.MaxFretUsed <= 4 ? "open" : $"fret {f.MinFret}";
    }

    /// <summary>
    /// Negative indices become 0, and an index past the end leaves an empty fingering. Any edit is
    /// dropped. ApplyAccess runs before the fretboard is filled because it decides _locked.
    /// </summary>
    private void SelectFingering(int index, bool play)
    {
        _index = Math.Max(0, index);
        _current = _shapes.Count > _index ? _shapes[_index] : Fingering.Empty;
        _edited = false;
        _syncing = true;
        FingeringList.SelectedIndex = _shapes.Count > 0 ? _index : -1;
        if (FingeringList.SelectedItem != null) FingeringList.ScrollIntoView(FingeringList.SelectedItem);
        _syncing = false;

        ApplyAccess();
        // A locked fingering is never drawn; the overlay explains why.
        Fretboard.Fingering = _locked ? Fingering.Empty : _current;
        UpdateEditState();
        UpdateFingeringInfo();

        S.LastFingering = _index;
        RefreshLicenseUi();
        // Sound plays only when asked for and only for an unlocked fingering.
        if (play && !_locked) Strum(StrumDirection.Down);
    }

    /// <summary>
    /// A locked chord takes precedence over a locked fingering index in the overlay text. The
    /// button caption matches what LockBack_Click will do.
    /// </summary>
    private void ApplyAccess()
    {
        bool chordOk = License.CanUse(_chord);
        bool fingerOk = License.CanUseFingering(_index);
        _locked = !chordOk || !fingerOk;
        LockOverlay.Visibility = _locked ? Visibility.Visible : Visibility.Collapsed;
        Fretboard.Editable = !_locked;
        if (!chordOk)
        {
            LockTitle.Text = _chord.Display + " is in the full version";
            LockText.Text = "After the free trial, ChordPlayer keeps major, minor and 7th chords in every key, free. The full version adds every other chord type, over (slash) chords, all the alternate fingerings, and your own changes to the chord list.";
        }
        else if (!fingerOk)
        {
            LockTitle.Text = "More fingerings are in the full version";
            LockText.Text = $"The free version shows the first fingering of each chord. The full version shows all {_shapes.Count} for {_chord.Display}, and lets you add your own.";
        }
        LockBackButton.Content = chordOk ? "Show the first fingering" : "Show a free chord";
    }

    // The overlay's button leads somewhere that works.
    private void LockBack_Click(object sender, RoutedEventArgs e)
    {
        // When the chord itself is allowed, only the fingering index was locked, so the first
        // fingering is shown instead.
        if (License.CanUse(_chord)) { SelectFingering(0, play: true); return; }
        // This chord's type isn't free: show the plain chord in the same key.
        bool minor = _chord.Type?.Quality == ChordQuality.Minor || (_chord.Suffix.StartsWith('m') && !_chord.Suffix.StartsWith("maj"));
        // Typed chords have no Type, so the suffix decides: "m7♭5" counts as minor while "maj7"
        // does not. Minor maps to "m", dominant to "7" and anything else to plain major, always on
        // the same root.
        bool dominant = _chord.Type?.Quality == ChordQuality.Dominant;
        ShowChord(new ChordSymbol(_chord.Root, minor ? "m" : dominant ? "7" : "", ChordTypes.Find(minor ? "m" : dominant ? "7" : "")), play: true);
    }

    // ---------------------------------------------------------------
    // Selectors: root key, chord type, variation, bass note
    // ---------------------------------------------------------------

    private string RootLabel(int pitch) =>
        ChordSymbol.Pretty(ChordSymbol.NoteFor(pitch, S.Sharps));

    /// <summary>
    /// One chip for each of the 12 roots, in RootOrder. When the other spelling reads differently,
    /// the tooltip names it; for a natural such as C both spellings match, so the tooltip is just
    /// the label.
    /// </summary>
    private void BuildRootList()
    {
        _syncing = true;
        RootList.ItemsSource = RootOrder.Select(p =>
        {
            var other = ChordSymbol.Pretty(ChordSymbol.NoteFor(p, !S.Sharps));
            var label = RootLabel(p);
            return new ChipItem
            {
                Label = label, Value = p, Weight = FontWeights.SemiBold,
                ToolTip = other != label ? label + " (same as " + other + ")" : label,
            };
        }).ToList();
        _syncing = false;
        // Replacing the items drops the selection, so the current root is selected again.
        SyncSelectors();
    }

    /// <summary>
    /// One chip for each ChordQuality value. Without full access, only Major, Minor and Dominant
    /// are unlocked; the default tooltip covers every other value.
    /// </summary>
    private void BuildTypeList()
    {
        _syncing = true;
        TypeList.ItemsSource = Enum.GetValues<ChordQuality>().Select(q =>
            new ChipItem
            {
                Label = ChordTypes.QualityName(q), Value = q,
                Locked = !License.FullAccess && q is not (ChordQuality.Major or ChordQuality.Minor or ChordQuality.Dominant),
                ToolTip = q switch
                {
                    ChordQuality.Major => "Major chords: triads, 6, maj7, add9…",
                    ChordQuality.Minor => "Minor chords: m, m7, m9, m7♭5…",
                    ChordQuality.Dominant => "Seventh chords and their extensions: 7, 9, 13, altered…",
                    ChordQuality.Diminished => "Diminished and half-diminished",
                    ChordQuality.Augmented => "Augmented (+) chords",
                    ChordQuality.Suspended => "sus2 and sus4: the third replaced",
                    _ => "Root and fifth only",
                },
            }).ToList();
        _syncing = false;
    }

    // Types absent from the list but worth labelling when the chord was typed by hand.
    private static ChordQuality GuessQuality(string suffix)
    {
        var s = suffix.Replace("maj", "M");
        if (s.StartsWith('m')) return ChordQuality.Minor;
        if (s.StartsWith("sus")) return ChordQuality.Suspended;
        if (s.StartsWith("dim") || s.StartsWith('o')) return ChordQuality.Diminished;
        if (s.StartsWith('+') || s.StartsWith("aug")) return ChordQuality.Augmented;
        if (s.Length > 0 && char.IsDigit(s[0])) return ChordQuality.Dominant;
        return ChordQuality.Major;
    }

    private void SyncSelectors()
    {
        // During construction the lists may not exist yet; the constructor builds them before the
        // first ShowChord.
        if (RootList.ItemsSource == null || TypeList.ItemsSource == null) return;
        _syncing = true;
        // try/finally clears _syncing even if building a list throws, so user selections keep
        // working afterwards.
        try
        {
            RootList.SelectedItem = RootList.Items.Cast<ChipItem>()
                .FirstOrDefault(i => (int)i.Value! == _chord.RootPitch);

            var type = _chord.Type;
            // Example: if a type is listed under both Dominant and another group, and the user
            // last picked that other group, it stays selected there. A typed chord with no Type
            // gets a guessed group.
            var q = type != null ? (_quality is { } want && type.IsListedUnder(want) ? want : type.Quality)
                : GuessQuality(_chord.Suffix);
            _quality = q;
            TypeList.SelectedItem = TypeList.Items.Cast<ChipItem>().FirstOrDefault(i => (ChordQuality)i.Value! == q);
            BuildVariationList(q);
            BuildOverList();
        }
        finally { _syncing = false; }
    }

    private void BuildVariationList(ChordQuality q)
    {
        var items = new List<ChipItem>();
        // A typed chord gets a "typed" chip first, with Value null; the selection below picks it,
        // and the variation handler ignores it.
        if (_chord.Type == null) // a chord the user typed that ChordPlayer does not list
            items.Add(new ChipItem
            {
                Label = ChordTypes.PrettySuffix(_chord.Suffix), Detail = "typed", Value = null,
                ToolTip = "The chord you typed. Its fingerings are worked out from its notes.",
            });
        foreach (var t in ChordTypes.ListedUnder(q))
        {
            // Counts how many fingerings the chord list has for this root and variation, for the
            // tooltip.
            int have = _c.Library.Find(_chord.RootPitch, t.Suffix)?.Fingerings.Count ?? 0;
            var preview = new ChordSymbol(_chord.Root, t.Suffix, t);
            items.Add(new ChipItem
            {
                Label = t.Label, Value = t, Locked = !License.CanUse(preview),
                ToolTip = ChordSymbol.Pretty(_chord.Root) + t.Pretty + ": " + t.LongName + ". "
                    + (have > 0 ? $"{have} fingering{(have == 1 ? "" : "s")} in your chord list." : "Fingerings worked out by ChordPlayer."),
            });
        }
        VariationList.ItemsSource = items;
        VariationList.SelectedItem = _chord.Type == null
            ? items[0] : items.FirstOrDefault(i => i.Value == (object?)_chord.Type);
        FitVariationColumns();
    }

    // Three variations a row when the list is at least 300 px wide; two otherwise.
    private void FitVariationColumns()
    {
        // Finds the first UniformGrid under the list, which is its items panel. Before the
        // template exists nothing is found and nothing changes.
        if (FindChild<UniformGrid>(VariationList) is { } grid)
            grid.Columns = VariationList.ActualWidth >= 300 ? 3 : 2;
    }

    /// <summary>
    /// Depth-first search that finishes a child's whole subtree before moving to its next sibling,
    /// and returns the first match or null.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(parent); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T found) return found;
            if (FindChild<T>(child) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Starts with a "none" chip whose Value is −1, then adds one chip for each of the other 11
    /// pitch classes in RootOrder order.
    /// </summary>
    private void BuildOverList()
    {
        var items = new List<ChipItem>
        {
            new() { Label = "none", Value = -1, ToolTip = "The root is the lowest note" },
        };
        var inLibrary = _chord.Type != null
            ? _c.Library.BassNotesFor(_chord.RootPitch, _chord.Suffix).ToHashSet() : [];
        // Pitch class of each chord tone with its interval. Example: root A (9) and interval 7
        // give Mod(16, 12) = 4, which is E.
        var tones = _chord.Intervals.Select(i => (pc: Note.Mod(_chord.RootPitch + i, 12), interval: i))
            .ToList();
        foreach (var p in RootOrder)
        {
            if (p == _chord.RootPitch) continue;
            // When the pitch is not a chord tone this yields a default tuple, but tone is only
            // read when inner is true.
            var tone = tones.FirstOrDefault(t => t.pc == p);
            bool inner = tones.Any(t => t.pc == p);
            var bass = SpellBass(p);
            // Each slash chord is license-checked on its own, so some bass chips can be locked
            // while others are not.
            var chord = _chord with { Bass = bass };
            bool locked = !License.CanUse(chord);
            items.Add(new ChipItem
            {
                Label = ChordSymbol.Pretty(bass),
                Detail = inner && !locked ? Ordinal(ChordTypes.IntervalName(tone.interval, _chord.Type)) : "",
                Weight = inner ? FontWeights.SemiBold : FontWeights.Normal,
                Value = p, Locked = locked,
                ToolTip = chord.Display + (inner ? ": the chord's " + ChordTypes.IntervalName(tone.interval, _chord.Type) + " in the bass" : ": an added bass note")
                    + (inLibrary.Contains(p) ? " · in your chord list" : " · fingerings worked out by ChordPlayer"),
            });
        }
        OverList.ItemsSource = items;
        // Selects the chip for the current bass, or the "none" chip (−1) when there is no bass.
        OverList.SelectedItem = items.FirstOrDefault(i => (int)i.Value! == _chord.BassPitch.GetValueOrDefault(-1));
    }

    /// <summary>
    /// Adds an ordinal ending to the digits in an interval name: "♭3" gives "♭3rd", "♯9" gives
    /// "♯9th" and "13" gives "13th". A name with no digits is returned unchanged.
    /// </summary>
    private static string Ordinal(string interval)
    {
        var digits = new string(interval.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return interval;
        int n = int.Parse(digits), d = n % 10;
        string suffix = n is 11 or 12 or 13 ? "th" : d switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return interval + suffix;
    }

    private Note SpellBass(int pitch)
    {
        // The bass should be spelled as it appears in the chord (6♭ rather than 5♯), or in the
        // user's sharp/flat preference when it isn't one of the chord's own notes.
        foreach (var n in _chord.Notes())
            if (n.Pitch == pitch) return n;
        return ChordSymbol.NoteFor(pitch, S.Sharps);
    }

    private void RootList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user picks with an int pitch get past this check.
        if (_syncing || RootList.SelectedItem is not ChipItem { Value: int pitch }) return;
        var root = ChordSymbol.NoteFor(pitch, S.Sharps);
        Note? bass = null;
        if (_chord.Bass is { } old)
        {
            // Keep the bass at the same interval above the new root.
            var shift = Note.Mod(old.Pitch - _chord.RootPitch, 12);
            bass = ChordSymbol.NoteFor(pitch + shift, S.Sharps);
        }
        ShowChord(_chord with { Root = root, Bass = bass }, play: S.PlayWhenChosen);
    }

    private void TypeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _quality is set before ShowChord so that SyncSelectors keeps this group selected. The
        // first type in ChordTypes.All with that quality becomes the chord, and the bass is kept.
        if (_syncing || TypeList.SelectedItem is not ChipItem { Value: ChordQuality q }) return;
        _quality = q;
        var first = ChordTypes.All.First(t => t.Quality == q);
        ShowChord(new ChordSymbol(_chord.Root, first.Suffix, first, _chord.Bass), play: S.PlayWhenChosen);
    }

    private void VariationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The "typed" chip has a null Value and is ignored here.
        if (_syncing || VariationList.SelectedItem is not ChipItem { Value: ChordType type }) return;
        ShowChord(new ChordSymbol(_chord.Root, type.Suffix, type, _chord.Bass), play: S.PlayWhenChosen);
    }

    private void OverList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || OverList.SelectedItem is not ChipItem { Value: int pitch }) return;
        // −1 is the "none" chip, which removes the bass.
        ShowChord(_chord with { Bass = pitch < 0 ? null : SpellBass(pitch) }, play: S.PlayWhenChosen);
    }

    /// <summary>
    /// Root and bass move by the same number of semitones, so a slash chord keeps its interval
    /// between them.
    /// </summary>
    private void HalfStep(int semitones)
    {
        // ♯ and ♭ both work here: the spelling preference decides how the new root reads.
        var sharps = S.Sharps;
        var root = ChordSymbol.NoteFor(_chord.RootPitch + semitones, sharps);
        var bass = _chord.Bass is { } b ? ChordSymbol.NoteFor(b.Pitch + semitones, sharps) : (Note?)null;
        ShowChord(_chord with { Root = root, Bass = bass }, play: S.PlayWhenChosen);
    }

    private void HalfUp_Click(object sender, RoutedEventArgs e) => HalfStep(1);
    private void HalfDown_Click(object sender, RoutedEventArgs e) => HalfStep(-1);

    // ---------------------------------------------------------------
    // Typing a chord name
    // ---------------------------------------------------------------

    private void FindBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint shows only for a truly empty box; whitespace alone hides the hint, clears the
        // message and starts no timer.
        FindHint.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _findTimer.Stop();
        if (FindBox.Text.Trim().Length == 0) { FindMessage.Text = ""; return; }
        _findTimer.Start();
    }

    /// <summary>
    /// Enter applies at once with sound. Escape clears the box (TextChanged then stops the timer)
    /// and moves focus back to the pickers.
    /// </summary>
    private void FindBox_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                _findTimer.Stop(); ApplyFindText(play: true); e.Handled = true; break;
            case Key.Escape:
                FindBox.Clear(); FocusPickers(); e.Handled = true;
                break;
        }
    }

    private void Find_Click(object sender, RoutedEventArgs e)
    {
        _findTimer.Stop();
        ApplyFindText(play: true);
    }

    private void FindMenu_Click(object sender, RoutedEventArgs e) => FocusFind();

    private void FocusFind()
    {
        FindBox.Focus();
        FindBox.SelectAll();
    }

    // Hands focus back to the chord pickers.
    private void FocusPickers()
    {
        // If the selected variation's container hasn't been generated, target is null and focus
        // stays where it is.
        UIElement? target = VariationList.SelectedItem != null
            ? VariationList.ItemContainerGenerator.ContainerFromItem(VariationList.SelectedItem) as UIElement
            : RootList;
        target?.Focus();
    }

    /// <summary>
    /// One of three outcomes: the same chord is just strummed, an unsaved edit blocks the change
    /// while typing, or the new chord is shown. An unparseable name shows an error instead.
    /// </summary>
    private void ApplyFindText(bool play)
    {
        var text = FindBox.Text.Trim();
        if (text.Length == 0) return;
        var chord = ChordSymbol.Parse(text);
        if (chord is null)
        {
            FindMessage.Text = "“" + text + "” isn't a chord name ChordPlayer knows. Try something like Em/G, B♭maj7 or F♯m7♭5.";
            FindMessage.Foreground = new SolidColorBrush(Color.FromRgb(0xD1, 0x34, 0x38));
            return;
        }
        // Removes the error red so the message goes back to its styled colour.
        FindMessage.ClearValue(TextBlock.ForegroundProperty);
        FindMessage.Text = chord.Type == null ? "Not one of the usual chord types: its fingerings are worked out from its notes."
            : _c.Library.Find(chord) == null ? "Not in your chord list: fingerings worked out by ChordPlayer." : "";
        if (chord.Name == _chord.Name) { if (play && !_locked) Strum(StrumDirection.Down); }
        // The find timer (play: false) doesn't throw away a fingering the user is working on.
        else if (_edited && !play) FindMessage.Text = "Save or undo your changes to this fingering to see " + chord.Display + ".";
        else ShowChord(chord, play: play);
    }

    // ---------------------------------------------------------------
    // Fingerings: switching, editing, saving
    // ---------------------------------------------------------------

    private void FingeringList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The clicked shape is taken before ConfirmDiscard, because saving rebuilds _shapes and
        // can shift indices.
        int to = FingeringList.SelectedIndex;
        if (_syncing || to < 0) return;
        var clicked = _shapes[to];
        if (_edited && !ConfirmDiscard())
        {
            // When the switch is cancelled, the list goes back to the fingering still being
            // edited.
            _syncing = true; FingeringList.SelectedIndex = _index; _syncing = false;
            return;
        }
        // Saving first can add to the list and shift the suggestions: find the clicked one again.
        if (to >= _shapes.Count || !_shapes[to].Equals(clicked)) to = _shapes.IndexOf(clicked);
        // If IndexOf returned −1, SelectFingering clamps it to 0.
        SelectFingering(to, play: S.PlayWhenChosen);
    }

    // Save first? Returns false if the switch should be cancelled.
    private bool ConfirmDiscard()
    {
        // Yes saves and allows the switch only if the save succeeded, No discards and allows it,
        // and Cancel keeps the edit. A save that is refused, for example by the license, also
        // cancels the switch.
        var answer = MessageBox.Show(this, "You've changed this fingering. Save your changes first?",
            "ChordPlayer", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        return answer != MessageBoxResult.Yes || SaveCurrent(false);
    }

    /// <summary>
    /// Moves without wrapping: at either end nothing happens, and the new fingering is always
    /// played.
    /// </summary>
    private void StepFingering(int delta)
    {
        if (_shapes.Count == 0) return;
        int to = Math.Clamp(_index + delta, 0, _shapes.Count - 1);
        if (to == _index) return;
        var next = _shapes[to];
        if (_edited && !ConfirmDiscard()) return;
        // Same relocation as in FingeringList_SelectionChanged, since a save through
        // ConfirmDiscard can reorder _shapes.
        if (to >= _shapes.Count || !_shapes[to].Equals(next)) to = _shapes.IndexOf(next);
        SelectFingering(to, play: true);
    }

    private void NextFingering_Click(object sender, RoutedEventArgs e) => StepFingering(1);
    private void PrevFingering_Click(object sender, RoutedEventArgs e) => StepFingering(-1);

    /// <summary>
    /// _edited is recomputed on every edit, so changing a string back to its saved fret clears the
    /// "changed" state.
    /// </summary>
    private void Fretboard_FingeringEdited(Fingering f, int stringIndex)
    {
        _current = f;
        _edited = _shapes.Count <= _index || !f.Equals(_shapes[_index]);
        UpdateEditState();
        UpdateFingeringInfo();
        // "Play when I change a fret" sounds the string just fingered: the best way to hear
        // what a made-up fingering does.
        if (S.PlayWhenEditing && f[stringIndex] >= 0) PluckString(stringIndex, 96, animate: true);
    }

    /// <summary>
    /// Save works on any edit, or on an unedited suggestion, which it adds to the chord list. Save
    /// as new needs an edit. Make-first needs a chord-list fingering other than the first, and
    /// Delete needs any chord-list fingering. Locked or empty fingerings disable them.
    /// </summary>
    private void UpdateEditState()
    {
        bool workedOut = _index >= _libCount && _shapes.Count > 0;
        EditState.Text = _locked ? "" : _edited ? "Changed, not saved yet"
            : _shapes.Count == 0 ? "No fingerings"
            : workedOut ? "Suggested by ChordPlayer" : $"Fingering {_index + 1} of {_libCount} in your chord list";

        var canSave = !_locked && _edited && !_current.IsEmpty;
        SaveButton.IsEnabled = SaveMenu.IsEnabled = !_locked && !_current.IsEmpty && (_edited || workedOut);
        SaveNewButton.IsEnabled = SaveNewMenu.IsEnabled = canSave;
        UndoButton.IsEnabled = UndoMenu.IsEnabled = _edited;
        FirstButton.IsEnabled = FirstMenu.IsEnabled = !_locked && !_edited && _index > 0 && _index < _libCount;
        DeleteButton.IsEnabled = DeleteMenu.IsEnabled = !_locked && !_edited && _index < _libCount;
        SaveButton.ToolTip = workedOut && !_edited
            ? "Add this fingering to your chord list (Ctrl+S)" : "Save changes to this fingering (Ctrl+S)";
    }

    /// <summary>
    /// Without full access this always returns false, after offering to open the License page.
    /// </summary>
    private bool CanEdit()
    {
        if (License.FullAccess) return true;
        if (MessageBox.Show(this, "Saving fingerings to your chord list is part of the full version. Open the License page?",
                "ChordPlayer", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            _c.ShowSettings(SettingsWindow.LicensePage);
        return false;
    }

    // Returns true if something was saved.
    private bool SaveCurrent(bool asNew)
    {
        // An edited chord-list fingering is replaced in place; a suggestion, or any save as new,
        // is added and shown at the index that Add returns.
        if (_current.IsEmpty || !CanEdit()) return false;
        int at;
        if (!asNew && _index < _libCount) { _c.Library.Replace(_chord, _index, _current); at = _index; }
        else at = _c.Library.Add(_chord, _current);
        _edited = false;
        ShowChord(_chord, at);
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveCurrent(asNew: false);
    private void SaveNew_Click(object sender, RoutedEventArgs e) => SaveCurrent(asNew: true);

    /// <summary>
    /// Selecting the same index again reloads the saved shape and clears _edited.
    /// </summary>
    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (!_edited) return;
        SelectFingering(_index, play: false);
    }

    /// <summary>
    /// Only chord-list fingerings after the first can move; the chord is then re-shown with index 0
    /// selected.
    /// </summary>
    private void MakeFirst_Click(object sender, RoutedEventArgs e)
    {
        if (_index <= 0 || _index >= _libCount || !CanEdit()) return;
        _c.Library.MakeFirst(_chord, _index);
        ShowChord(_chord, 0);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_index >= _libCount || !CanEdit()) return;
        // Deleting asks for a confirmation first.
        if (MessageBox.Show(this,
                $"Delete fingering {_index + 1} ({_current.Format()}) of {_chord.Display} from your chord list?",
                "Delete fingering", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        _c.Library.Remove(_chord, _index);
        // After deleting, the previous fingering is shown, or the first one when index 0 was
        // deleted.
        ShowChord(_chord, Math.Max(0, _index - 1));
    }

    /// <summary>
    /// Starts a new shape from all open strings as an unsaved edit; the list entry stays selected.
    /// </summary>
    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (_locked) return;
        _current = Fingering.AllOpen;
        _edited = true;
        Fretboard.Fingering = _current;
        UpdateEditState();
        UpdateFingeringInfo();
    }

    private void OnLibraryEdited() { }

    // The chord list was replaced: show the current chord again from the new list.
    private void OnLibraryReplaced()
    {
        // Removing before adding means the handler is attached exactly once to whatever object
        // _c.Library now returns.
        _c.Library.Changed -= OnLibraryEdited;
        _c.Library.Changed += OnLibraryEdited;
        ShowChord(_chord);
    }

    // What a string at a given pitch class is called: the chord's own spelling when the
    // string is one of its notes, otherwise the user's sharp/flat preference.
    private string NoteNameFor(int pc)
    {
        // Mod normalizes the pitch class. The chord's own spelling wins, then the bass spelling,
        // then the sharps preference. The fretboard calls this through NoteName.
        foreach (var n in _chord.Notes())
            if (n.Pitch == Note.Mod(pc, 12)) return ChordSymbol.Pretty(n);
        return _chord.Bass is { } bass && bass.Pitch == Note.Mod(pc, 12) ? ChordSymbol.Pretty(bass)
            : ChordSymbol.Pretty(ChordSymbol.NoteFor(pc, S.Sharps));
    }

    // ---------------------------------------------------------------
    // Information panel
    // ---------------------------------------------------------------

    private void UpdateChordInfo()
    {
        // Reads _shapes and _libCount, so it must run after BuildShapes.
        ChordTitle.Text = _chord.Display;
        var longName = _chord.LongName;
        // Capitalizes only the first letter of the long name.
        LongNameText.Text = char.ToUpperInvariant(longName[0]) + longName[1..];
        var notes = _chord.Notes().Select(ChordSymbol.Pretty).ToList();
        NotesText.Text = string.Join("  ", notes) + (_chord.Bass is { } b ? "   (bass " + ChordSymbol.Pretty(b) + ")" : "");
        FormulaText.Text = string.Join("  ", _chord.Formula());

        var lib = _c.Library.Find(_chord);
        int worked = _shapes.Count - _libCount;
        SourceText.Text = lib == null ? "Not in your chord list: these fingerings were worked out by ChordPlayer from the chord's notes."
            : $"{_libCount} fingering{(_libCount == 1 ? "" : "s")} in your chord list" + (worked > 0 ? $", plus {worked} suggested." : ".");

        // Gives the fretboard the chord's root, type and tones, which it uses for its labels and
        // chord-tone marks.
        Fretboard.RootPitch = _chord.RootPitch;
        Fretboard.ChordType = _chord.Type;
        Fretboard.ChordTones = _chord.PitchClasses;
        Fretboard.NoteName = NoteNameFor;
    }

    /// <summary>
    /// The analysis below runs only for an unsaved, unlocked edit; otherwise only the fret text is
    /// updated.
    /// </summary>
    private void UpdateFingeringInfo()
    {
        FretsText.Text = _locked ? "" : _current.Format();
        IdentifyText.Inlines.Clear();
        if (_locked || !_edited) return;

        var made = ChordIdentifier.Identify(_current, S.Sharps);
        // The shape still counts as this chord when every sounding pitch class is a chord tone and
        // the lowest note is the bass or the root. For C, dropping a string still reads "Still C"
        // as long as C stays lowest.
        bool unchanged = _current.PitchClasses.All(_chord.PitchClasses.Contains)
                         && _current.LowestNote % 12 == (_chord.BassPitch ?? _chord.RootPitch);
        if (unchanged)
        {
            IdentifyText.Inlines.Add(new Run("✓ Still " + _chord.Display + ".") { FontWeight = FontWeights.SemiBold });
            return;
        }
        if (made.Count == 0)
        {
            IdentifyText.Inlines.Add(new Run(_current.SoundingCount < 2
                ? "Play at least two strings to make a chord."
                : "This shape isn't a chord ChordPlayer can name."));
            return;
        }
        IdentifyText.Inlines.Add(new Run("This shape makes "));
        // Joins the names as "A or B", or "A, B or C" for three.
        for (int i = 0; i < made.Count; i++)
        {
            if (i > 0) IdentifyText.Inlines.Add(new Run(i == made.Count - 1 ? " or " : ", "));
            var symbol = made[i];
            var link = new Hyperlink(new Run(symbol.Display))
            {
                ToolTip = "Show it as " + symbol.Display + ", keeping this shape (then save it there)",
            };
            // The shape moves to the named chord as an unsaved edit, ready to be saved there.
            // symbol is a new local on each pass, so each link keeps its own chord.
            link.Click += (_, _) => ShowChord(symbol, 0, false, _current);
            IdentifyText.Inlines.Add(link);
        }
        IdentifyText.Inlines.Add(new Run("."));
    }

    // ---------------------------------------------------------------
    // Hearing it
    // ---------------------------------------------------------------

    private List<(int s, int note)> SoundingStrings()
    {
        // Returns no strings when locked, which silences every playback path that uses it; muted
        // strings are skipped.
        var list = new List<(int s, int note)>();
        if (_locked) return list;
        for (int s = 0; s < Fingering.StringCount; s++)
            if (_current.NoteOn(s) is { } note) list.Add((s, note));
        return list;
    }

    private void Strum(StrumDirection d) => _c.Player.Strum(SoundingStrings(), d);

    /// <summary>
    /// Does nothing for a locked chord or a muted string; the vibration is drawn only when animate
    /// is set.
    /// </summary>
    private void PluckString(int s, int velocity, bool animate)
    {
        if (_locked || _current.NoteOn(s) is not { } note) return;
        _c.Player.Pluck(s, note, velocity);
        if (animate) Fretboard.Vibrate(s, velocity / 115.0);
    }

    private void StrumDown_Click(object sender, RoutedEventArgs e) => Strum(StrumDirection.Down);
    private void StrumUp_Click(object sender, RoutedEventArgs e) => Strum(StrumDirection.Up);
    private void Pick_Click(object sender, RoutedEventArgs e) => _c.Player.Pick(SoundingStrings());
    private void Together_Click(object sender, RoutedEventArgs e) => _c.Player.Strum(SoundingStrings(), StrumDirection.Down, 0);
    private void Stop_Click(object sender, RoutedEventArgs e) => _c.Player.Stop();

    // ---------------------------------------------------------------
    // Chord instrument
    // ---------------------------------------------------------------

    private void SelectSoundUi()
    {
        // Syncs both the combo and the menu to the saved sound under _syncing, so the combo
        // handler doesn't choose the sound again.
        var program = MidiPlayer.FindInstrument(S.ChordSound).Program;
        _syncing = true;
        foreach (ComboBoxItem item in SoundCombo.Items)
            if ((int)item.Tag == program) SoundCombo.SelectedItem = item;
        foreach (MenuItem item in SoundMenu.Items) item.IsChecked = (int)item.Tag == program;
        _syncing = false;
    }

    private void SoundCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || SoundCombo.SelectedItem is not ComboBoxItem { Tag: int program }) return;
        ChooseSound(program);
    }

    /// <summary>
    /// Stores the program, applies it to the player, saves, updates both pickers, then strums the
    /// current chord so the new sound is heard.
    /// </summary>
    private void ChooseSound(int program)
    {
        S.ChordSound = program;
        _c.ApplySound();
        _c.SaveSoon();
        SelectSoundUi();
        Strum(StrumDirection.Down); // let the user hear it
    }

    private void PlayChosen_Click(object sender, RoutedEventArgs e)
    {
        S.PlayWhenChosen = PlayChosenMenu.IsChecked;
        _c.SaveSoon();
    }

    private void Labels_Click(object sender, RoutedEventArgs e)
    {
        // A tag that doesn't parse leaves the setting unchanged, but the check marks are still
        // refreshed from the settings.
        if (sender is MenuItem { Tag: string tag } && Enum.TryParse(tag, out DotLabels labels)) S.Labels = labels;
        _c.SaveSoon();
        ApplyViewSettings(); // also refreshes the check marks in this menu
    }

    private void Tones_Click(object sender, RoutedEventArgs e)
    {
        S.ShowChordTones = TonesMenu.IsChecked;
        _c.SaveSoon();
        ApplyViewSettings();
    }

    /// <summary>
    /// A natural root or bass is kept as it is; only notes with an accidental are respelled, for
    /// example C♯ becomes D♭ when sharps are turned off. Any unsaved edit is carried over.
    /// </summary>
    private void Sharps_Click(object sender, RoutedEventArgs e)
    {
        S.Sharps = SharpsMenu.IsChecked;
        _c.SaveSoon();
        // The current chord stays the same chord; only its spelling changes.
        var root = _chord.Root.Accidental == 0 ? _chord.Root : ChordSymbol.NoteFor(_chord.RootPitch, S.Sharps);
        var bass = _chord.Bass is { } bb && bb.Accidental != 0
            ? ChordSymbol.NoteFor(bb.Pitch, S.Sharps) : _chord.Bass;
        _chord = _chord with { Root = root, Bass = bass };
        BuildRootList();
        ShowChord(_chord, _index, keep: _edited ? _current : null);
    }

    /// <summary>
    /// Same rebuild as the LeftHanded case in OnSettingChanged: items carry handedness, so the list
    /// is rebuilt and _index re-selected.
    /// </summary>
    private void Left_Click(object sender, RoutedEventArgs e)
    {
        S.LeftHanded = LeftMenu.IsChecked;
        _c.SaveSoon();
        ApplyViewSettings();
        BuildShapes();
        _syncing = true;
        FingeringList.SelectedIndex = _index;
        _syncing = false;
    }

    // ---------------------------------------------------------------
    // License
    // ---------------------------------------------------------------

    private void OnLicenseChanged() => Dispatcher.BeginInvoke(() =>
    {
        // Queued on the window's dispatcher. Type chips are rebuilt because their lock state
        // depends on the license, and the chord is re-shown with any edit kept.
        RefreshLicenseUi();
        BuildTypeList();
        ShowChord(_chord, _index, keep: _edited ? _current : null);
    });

    /// <summary>
    /// Licensed users see no buy link and only the licensee name. Otherwise the status line shows
    /// the trial day (Math.Min stops it passing TrialDays) or the free-version summary, with a
    /// matching link.
    /// </summary>
    private void RefreshLicenseUi()
    {
        BuyMenu.Visibility = License.IsUnlocked ? Visibility.Collapsed : Visibility.Visible;
        ImportMenu.IsEnabled = License.FullAccess;
        if (License.IsUnlocked)
        {
            StatusRun.Text = "ChordPlayer is licensed to " + License.License!.Licensee + ".";
            StatusLink.Inlines.Clear();
            return;
        }
        StatusRun.Text = License.TrialOver
            ? "Free version: major, minor and 7th chords in every key. "
            : $"Free trial: day {Math.Min(License.TrialDay, ProductLicensing.TrialDays)} of {ProductLicensing.TrialDays}, everything works. ";
        StatusLink.Inlines.Clear();
        StatusLink.Inlines.Add(new Run(License.TrialOver ? "Unlock every chord…" : $"Buy the full version ({ProductLicensing.PriceText})…"));
    }

    private void License_Click(object sender, RoutedEventArgs e) => _c.ShowSettings(SettingsWindow.LicensePage);

    // ---------------------------------------------------------------
    // Chord list file (a backup copy, or to take it with you when moving)
    // ---------------------------------------------------------------

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog does nothing; write errors are reported in a message box.
        var dlg = new SaveFileDialog
        {
            Title = "Export the chord list", FileName = "ChordPlayer chords.json", Filter = "Chord list (*.json)|*.json",
        };
        if (dlg.ShowDialog(this) != true) return;
        try { _c.ExportChords(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(this, "The chord list couldn't be saved: " + ex.Message, "ChordPlayer"); }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // Needs full access, then a chosen file and a confirmation; if the import replaces the
        // list, OnLibraryReplaced re-shows the current chord.
        if (!CanEdit()) return;
        var dlg = new OpenFileDialog { Title = "Import a chord list", Filter = "Chord list (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        if (MessageBox.Show(this, "Replace your chord list with this one? A backup of your current list is kept in the chord list folder.",
                "Import a chord list", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        try
        {
            _c.ImportChords(dlg.FileName);
            MessageBox.Show(this, $"Imported {_c.Library.Entries.Count} chords with {_c.Library.FingeringCount} fingerings.", "ChordPlayer");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "That file couldn't be read as a chord list: " + ex.Message, "ChordPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenChordFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens Explorer with the file selected when it exists, otherwise its folder; the path
            // is quoted so spaces survive.
            var path = _c.ChordListPath;
            Process.Start(new ProcessStartInfo("explorer.exe",
                File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + Path.GetDirectoryName(path) + "\"")
            { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "ChordPlayer"); }
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        // ReloadChords returns an error message or null; either way the result is shown, as a
        // warning or as information.
        var error = _c.ReloadChords();
        MessageBox.Show(this, error ?? $"Chord list reloaded: {_c.Library.Entries.Count} chords, {_c.Library.FingeringCount} fingerings.",
            "ChordPlayer", MessageBoxButton.OK, error == null ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Put back ChordPlayer's original chord list? Fingerings you've added or changed will no longer be used. Your current list is kept as a backup file in the chord list folder.",
                "Restore the original chord list", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        try
        {
            // The backup path is null when no backup file was written, and then the message leaves
            // out the file name.
            var backup = _c.RestoreBuiltInChords();
            MessageBox.Show(this, "The original chord list is back." + (backup != null ? "\n\nYour previous list was saved as " + Path.GetFileName(backup) + "." : ""), "ChordPlayer");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "ChordPlayer"); }
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => _c.ShowSettings();
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
    private void Help_Click(object sender, RoutedEventArgs e) => Help.Open("chords.html");
    private void About_Click(object sender, RoutedEventArgs e) => _c.ShowSettings(SettingsWindow.AboutPage);

    private void Shortcuts_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "Space\tStrum down\nShift+Space\tStrum up\nP\tPick one string at a time\nT\tPlay all strings together\n" +
            "1 – 6\tPlay one string (1 = high E, 6 = low E)\nEsc\tStop\n\n" +
            "Ctrl+F\tType a chord name\nCtrl+Up / Down\tHalf step up / down\nCtrl+Left / Right\tPrevious / next fingering\n\n" +
            "Ctrl+S\tSave changes to the fingering\nCtrl+Shift+S\tSave as a new fingering\nCtrl+Z\tUndo my changes\n\n" +
            "Ctrl+,\tSettings\nF1\tUser manual",
            "Keyboard shortcuts", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Runs before focused controls see the key. With Alt held the key comes in as SystemKey, so it
    /// is unwrapped first. F1 works everywhere.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool shift = mods.HasFlag(ModifierKeys.Shift), ctrl = mods.HasFlag(ModifierKeys.Control);

        if (key == Key.F1) { Help.Open("chords.html"); e.Handled = true; return; }

        // Ctrl shortcuts work even while typing in the find box, except Ctrl+Z, which a text box
        // keeps for its own undo. Unlisted Ctrl keys fall through unhandled, for example Ctrl+C.
        if (ctrl)
        {
            switch (key)
            {
                case Key.F: FocusFind(); break;
                case Key.OemComma: _c.ShowSettings(); break;
                case Key.Up: HalfStep(1); break;
                case Key.Down: HalfStep(-1); break;
                case Key.Right: StepFingering(1); break;
                case Key.Left: StepFingering(-1); break;
                case Key.S: SaveCurrent(asNew: shift); break;
                case Key.Z when Keyboard.FocusedElement is not TextBox: Undo_Click(this, e); break;
                default: return;
            }
            e.Handled = true;
            return;
        }

        // Don't steal keys from the text box or the sound picker.
        if (Keyboard.FocusedElement is TextBox or ComboBox
            || mods.HasFlag(ModifierKeys.Alt)) return;

        // Space strums, Shift+Space strums up, and each handled key is marked so it doesn't reach
        // other controls.
        switch (key)
        {
            case Key.Space:
                Strum(shift ? StrumDirection.Up : StrumDirection.Down);
                break;
            case Key.P: Pick_Click(this, e); break;
            case Key.T: Together_Click(this, e); break;
            case Key.Escape: _c.Player.Stop(); break;
            // D1 gives string 5 − 0 = 5 and D6 gives 5 − 5 = 0, so key 1 maps to the highest
            // string index.
            case >= Key.D1 and <= Key.D6: PluckString(5 - (key - Key.D1), 100, animate: true); break; // 1 is the high E
            case >= Key.NumPad1 and <= Key.NumPad6: PluckString(5 - (key - Key.NumPad1), 100, animate: true); break;
            default: return;
        }
        e.Handled = true;
    }
}
