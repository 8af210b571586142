/*
 * Builds the settings window, in which a navigation list switches between five page panels by
 * collapsing all but the selected one. LoadValues and ShowSpeeds copy the controller's settings
 * into the controls. Each control's change handler writes its value back to the settings, asks the
 * controller to apply the sound and save soon, and redraws any text that depends on it. The
 * _loading flag is raised whenever code sets controls itself, so those handlers ignore the changes
 * it causes. Controller events redraw the chord-list and license panels, and license actions await
 * the controller's license object and show the outcome messages it returns.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ChordPlayer.Audio;
using ChordPlayer.Core;
using ChordPlayer.Licensing;
using ChordPlayer.Models;
using ChordPlayer.Services;

namespace ChordPlayer.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Names accepted by ShowPage; any other name opens the fretboard page.
    /// </summary>
    public const string LicensePage = "license";
    public const string AboutPage = "about";
    public const string SoundPage = "sound";
    public const string ChordsPage = "chords";

    private readonly AppController _controller;
    /// <summary>
    /// Page panels in the same order as the Nav items, because one index both selects the list
    /// entry and picks the visible panel.
    /// </summary>
    private readonly FrameworkElement[] _pages;

    private AppSettings Settings => _controller.Settings;
    /// <summary>
    /// Starts true so that change events raised while the constructor fills the controls don't
    /// write back to the settings; the constructor clears it last.
    /// </summary>
    private bool _loading = true;

    public SettingsWindow(AppController controller)
    {
        InitializeComponent();

        _controller = controller;
        // Data bindings resolve against the settings object; Reset_Click clears and restores this
        // to refresh them.
        DataContext = controller.Settings;
        _pages = [PageFretboard, PageSound, PageChords, PageAbout, PageLicense];

        // Instrument items are added only once, each tagged with its program number, which
        // SelectSound and SoundCombo_SelectionChanged compare against. LoadValues reselects among
        // them but doesn't rebuild them.
        foreach (var instrument in MidiPlayer.Instruments)
            SoundCombo.Items.Add(new ComboBoxItem
            {
                Content = instrument.Name,
                Tag = instrument.Program,
            });

        LoadValues();
        VersionText.Text = "Version " + AppController.VersionText;
        SettingsPathText.Text = controller.SettingsPath;
        ShowInstallStatus();
        ShowChordList();

        // The chord list changes when the view has updated it, and when the
        // file on disk is imported, reloaded or restored.
        controller.LibraryReplaced += ShowChordList;
        controller.Library.Changed += ShowChordList;
        controller.License.Changed += OnLicenseChanged;
        // Unhooking on close stops the controller's events from calling into a closed window and
        // from keeping it referenced.
        Closed += (_, _) =>
        {
            controller.License.Changed -= OnLicenseChanged;
            controller.LibraryReplaced -= ShowChordList;
            controller.Library.Changed -= ShowChordList;
        };

        // Called directly here; later license changes arrive through OnLicenseChanged.
        RefreshLicense();

        // Selecting the first item raises Nav_SelectionChanged, which collapses every other page,
        // so _pages must already be set.
        Nav.SelectedIndex = 0;

        _loading = false;
    }

    // -----------------------------------------------------------------
    // Showing the current values
    // -----------------------------------------------------------------

    private void LoadValues()
    {
        // Set again here because LoadValues also runs after a reset, when the flag is false.
        _loading = true;

        // Fret items carry their count as a string tag, so the setting is compared as text: a
        // value of 12 matches the tag "12". A value with no matching tag falls back to the second
        // item.
        FretsCombo.SelectedItem = FretsCombo.Items.Cast<ComboBoxItem>()
                                      .FirstOrDefault(i => (string?)i.Tag == Settings.FretsShown.ToString())
                                  ?? FretsCombo.Items[1];

        // The combo's item order must follow the DotLabels values, since the enum is used as an
        // index here and cast back from SelectedIndex when the selection changes.
        LabelsCombo.SelectedIndex = (int)Settings.Labels;

        SelectSound();

        VolumeSlider.Value = Settings.Volume;
        ShowSpeeds();

        // The output list is rebuilt on every load, so it reflects the outputs found now. The
        // first item's empty tag stands for no named output, which is stored as null.
        OutputCombo.Items.Clear();
        OutputCombo.Items.Add(new ComboBoxItem
        {
            Content = "Windows' built-in synthesizer (Microsoft GS Wavetable Synth)",
            Tag = "",
        });
        foreach (var (_, name) in MidiPlayer.Outputs())
            // Hide the built-in synthesizer a second time - it already
            // appears, worded better, above.
            if (!name.Contains("GS Wavetable", StringComparison.OrdinalIgnoreCase))
                OutputCombo.Items.Add(new ComboBoxItem { Content = name, Tag = name });

        // A null setting matches the empty tag. A saved output that isn't found any more matches
        // no tag and falls back to the first entry.
        OutputCombo.SelectedItem = OutputCombo.Items.Cast<ComboBoxItem>()
                                       .FirstOrDefault(i => (string?)i.Tag == (Settings.MidiOutput ?? ""))
                                   ?? OutputCombo.Items[0];
        // Shows any problem the player reports, or clears the text when there is none.
        OutputProblem.Text = _controller.Player.Problem ?? "";

        _loading = false;
    }

    /// <summary>Open on a particular page.</summary>
    public void ShowPage(string name)
    {
        // Unknown names fall through to the fretboard page. IndexOf turns the panel into its Nav
        // index, and setting that index raises Nav_SelectionChanged, which shows the page.
        Nav.SelectedIndex = Array.IndexOf(_pages, name switch
        {
            LicensePage => PageLicense,
            AboutPage => PageAbout,
            SoundPage => PageSound,
            ChordsPage => PageChords,
            _ => PageFretboard,
        });
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This fires before the panels are built.
        if (_pages is null) return;
        // Only the panel at the selected index stays visible; a SelectedIndex of -1 collapses them
        // all.
        for (var i = 0; i < _pages.Length; i++)
            _pages[i].Visibility = i == Nav.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        // Each page opens at its top rather than at the previous page's scroll offset.
        Scroller.ScrollToTop();
    }

    // -----------------------------------------------------------------
    // Fretboard
    // -----------------------------------------------------------------

    private void FretsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern skips items without a string tag, and int.Parse reads the tag as the fret
        // count.
        if (_loading || FretsCombo.SelectedItem is not ComboBoxItem { Tag: string s }) return;
        Settings.FretsShown = int.Parse(s);
        _controller.SaveSoon();
    }

    private void LabelsCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An index of -1 means nothing is selected, which has no DotLabels value to store.
        if (_loading || LabelsCombo.SelectedIndex < 0) return;
        Settings.Labels = (DotLabels)LabelsCombo.SelectedIndex;
        _controller.SaveSoon();
    }

    // -----------------------------------------------------------------
    // Sound
    // -----------------------------------------------------------------

    private void SelectSound()
    {
        // Shows the instrument actually in use, so the adjustments are seen
        // to apply straight away.
        var program = MidiPlayer.FindInstrument(Settings.ChordSound).Program;
        // Every item is checked and the last one with a matching program is selected; with no
        // match, the selection stays as it was.
        foreach (ComboBoxItem item in SoundCombo.Items)
            if ((int?)item.Tag == program) SoundCombo.SelectedItem = item;
    }

    private void SoundCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only items carrying an int program tag pass. ApplySound runs before ShowSpeeds because
        // ShowSpeeds reads the player's effective values, and the sample then plays the new sound.
        if (_loading || SoundCombo.SelectedItem is not ComboBoxItem { Tag: int program }) return;
        Settings.ChordSound = program;
        _controller.ApplySound();
        _controller.SaveSoon();
        ShowSpeeds(); // the speeds' words depend on the kind of sound
        PlaySample();
    }

    /// <summary>A downstroke over all six strings.</summary>
    private void PlaySample()
    {
        // The fixed fingering is parsed on every play. Strings for which NoteOn returns null are
        // dropped, so only the sounding strings are passed to Strum, as pairs of string index and
        // note.
        var sample = Fingering.Parse("3 2 0 0 0 3", "Mine");
        var notes = Enumerable.Range(0, Fingering.StringCount)
            .Where(s => sample.NoteOn(s) is not null)
            .Select(s => (s, sample.NoteOn(s)!.Value))
            .ToList();
        _controller.Player.Strum(notes, StrumDirection.Down, null, 104);

        // Problem is read after the strum, so a failure to use the output shows up next to the
        // sound settings.
        OutputProblem.Text = _controller.Player.Problem ?? "";
    }

    private void TrySound_Click(object sender, RoutedEventArgs e) => PlaySample();

    // -----------------------------------------------------------------
    // How fast and how long
    // -----------------------------------------------------------------

    /// <summary>
    /// Shows where each speed really is - whether it was set here, or is the
    /// default for the kind of sound in use.
    /// </summary>
    private void ShowSpeeds()
    {
        // The flag is saved and restored rather than cleared, so a call made from inside
        // LoadValues stays within its loading section. While the flag is raised, setting the
        // sliders doesn't reach Strum_Changed or Ring_Changed, which would otherwise turn a
        // default (null) speed into a fixed value.
        var wasLoading = _loading;
        _loading = true;
        var player = _controller.Player;

        StrumSlider.Value = player.EffectiveStrumMs;
        RingSlider.Value = player.EffectiveRingMs;

        // A strum time of zero reads "together". " (default)" marks a speed the settings leave
        // null, so the value shown comes from the player.
        StrumText.Text = player.EffectiveStrumMs == 0
            ? "together"
            : $"{player.EffectiveStrumMs} ms" + (Settings.StrumMs is null ? " (default)" : "");
        // Ring time is shown in seconds to one decimal place: 1500 ms becomes "1.5 s".
        RingText.Text = $"{player.EffectiveRingMs / 1000.0:0.0} s"
                        + (Settings.RingMs is null ? " (default)" : "");
        // Volume is shown as a share of 127: a volume of 100 gives 100*100/127 = 78.7, shown as 79
        // %.
        VolumeText.Text = $"{Math.Round(Settings.Volume * 100 / 127.0)} %";

        _loading = wasLoading;
    }

    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // The slider value is rounded to a whole number; ShowSpeeds then refreshes the percentage
        // text.
        Settings.Volume = (int)Math.Round(VolumeSlider.Value);
        _controller.ApplySound();
        _controller.SaveSoon();
        ShowSpeeds();
    }

    private void Strum_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Moving the slider makes the strum speed explicit, so its "(default)" mark disappears.
        Settings.StrumMs = (int)Math.Round(StrumSlider.Value);
        _controller.ApplySound();
        _controller.SaveSoon();
        ShowSpeeds();
    }

    private void Ring_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading) return;
        // Ring time is snapped to whole hundreds of milliseconds: 1549 gives 15.49, which rounds
        // to 15, so 1500. Math.Round sends halves to the even number, so 1450 gives 1400.
        Settings.RingMs = (int)Math.Round(RingSlider.Value / 100.0) * 100;
        _controller.ApplySound();
        _controller.SaveSoon();
        ShowSpeeds();
    }

    private void SoundDefaults_Click(object sender, RoutedEventArgs e)
    {
        // Null hands both speeds back to the defaults of the sound. ShowSpeeds then shows the
        // player's values with "(default)" marks, and the sample lets them be heard.
        Settings.StrumMs = null;
        Settings.RingMs = null;
        _controller.ApplySound();
        _controller.SaveSoon();
        ShowSpeeds();
        PlaySample();
    }

    private void OutputCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || OutputCombo.SelectedItem is not ComboBoxItem { Tag: string s }) return;
        // The empty tag of the built-in entry is stored as null.
        Settings.MidiOutput = s.Length == 0 ? null : s;
        _controller.ApplySound();
        _controller.SaveSoon();
        PlaySample(); // so the chosen output can be judged straight away
    }

    // -----------------------------------------------------------------
    // The chord list
    //
    // Shows what's in use, lets it be exported to a file anywhere, and
    // imported - or the original restored - back into that same place.
    // -----------------------------------------------------------------

    private void ShowChordList()
    {
        // Called from the constructor and from both library events. It only reads from the
        // controller, so repeated calls simply redraw. Importing is enabled only with full access.
        var library = _controller.Library;
        ChordCountText.Text = $"{library.Entries.Count} chords with "
                              + $"{library.FingeringCount} fingerings. Chords that aren't "
                              + "in the list get fingerings worked out from their notes.";
        ChordPathText.Text = _controller.ChordListPath;
        ImportButton.IsEnabled = _controller.License.FullAccess;
    }

    private void OpenChordFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = _controller.ChordListPath;
        // When the file exists, /select opens its folder with the file highlighted; otherwise the
        // folder it would live in is opened. Paths are quoted in case they contain spaces.
        Process.Start(new ProcessStartInfo("explorer.exe",
            File.Exists(path) ? $"/select,\"{path}\"" : $"\"{Path.GetDirectoryName(path)}\"")
        { UseShellExecute = true })?.Dispose();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export the chord list",
            FileName = "ChordPlayer chords.json",
            Filter = "Chord list (*.json)|*.json",
        };
        // ShowDialog returns false or null on cancel; only true goes on.
        if (dialog.ShowDialog(this) != true) return;

        // Failures while writing the file are shown in a message box instead of escaping the click
        // handler.
        try
        {
            _controller.ExportChords(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The chord list couldn't be saved: " + ex.Message,
                "ChordPlayer");
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import a chord list",
            Filter = "Chord list (*.json)|*.json",
        };
        if (dialog.ShowDialog(this) != true) return;

        // The confirmation comes after a file is chosen, so cancelling the file dialog asks
        // nothing.
        if (MessageBox.Show(this,
                "Replace your chord list with this one? A backup of your current "
                + "list is kept in the chord list folder.",
                "Import a chord list", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK)
            return;

        try
        {
            _controller.ImportChords(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "That file couldn't be read as a chord list: " + ex.Message,
                "ChordPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        // ReloadChords reports failure as a message string rather than an exception; null means
        // the reload worked.
        var error = _controller.ReloadChords();
        if (error is not null)
            MessageBox.Show(this, error, "ChordPlayer", MessageBoxButton.OK,
                MessageBoxImage.Warning);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Put back ChordPlayer's original chord list? Your current list is kept "
                + "as a backup file in the chord list folder.",
                "Restore the original chord list", MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // When the backup path is null, the sentence naming the saved file is left out.
        var backup = _controller.RestoreBuiltInChords();
        MessageBox.Show(this,
            "The original chord list is back."
            + (backup is null ? "" : $"\n\nYour previous list was saved as {Path.GetFileName(backup)}."),
            "ChordPlayer");
    }

    // -----------------------------------------------------------------
    // About
    // -----------------------------------------------------------------

    private void ShowInstallStatus()
    {
        // There are three cases: this is the installed copy; another copy is installed at a
        // version at least as new; or no copy, or an older one, is installed. Only the last case
        // leaves the install button's visibility alone, relabelling it for an update or a first
        // install.
        var installed = Installer.FindInstalled();

        if (Installer.IsRunningInstalledCopy)
        {
            InstallStatusText.Text =
                $"Installed in {Path.GetDirectoryName(Installer.CurrentExe)}. To remove it, use Windows Settings → Apps.";
            InstallButton.Visibility = Visibility.Collapsed;
        }
        else if (installed is not null && installed.Version >= Installer.CurrentVersion)
        {
            InstallStatusText.Text =
                $"Installed in {Path.GetDirectoryName(installed.ExePath)}. This copy is running from {Path.GetDirectoryName(Installer.CurrentExe)}.";
            InstallButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            InstallStatusText.Text = installed is not null
                ? $"An older version is installed. This copy is running from {Path.GetDirectoryName(Installer.CurrentExe)}."
                : $"Not installed. This copy is running from {Path.GetDirectoryName(Installer.CurrentExe)}.";
            InstallButton.Content = installed is not null ? "Update the installed copy…" : "Install on this PC…";
        }
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Starts this same executable again with --install; any failure to start it is shown
            // to the user.
            Process.Start(new ProcessStartInfo(Installer.CurrentExe, "--install") { UseShellExecute = true })
                    ?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ChordPlayer");
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = Path.GetDirectoryName(_controller.SettingsPath)!;
        // Created first so that Explorer has a folder to open even if the folder doesn't exist
        // yet.
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true })?.Dispose();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Put every setting back to how it was when ChordPlayer was first "
                + "installed? Your license and chord list are kept.",
                "Reset to defaults", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK)
            return;

        _controller.ResetSettings();
        // Clearing DataContext and then restoring it makes the bindings re-read even when Settings
        // is the same object; LoadValues then refills the controls that code sets.
        DataContext = null;
        DataContext = Settings;
        LoadValues();
    }

    private void Manual_Click(object sender, RoutedEventArgs e) => Help.Open("");

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Marked handled so the hyperlink doesn't also try to navigate by itself.
        OpenUrl(e.Uri);
        e.Handled = true;
    }

    // -----------------------------------------------------------------
    // License
    // -----------------------------------------------------------------

    private void OnLicenseChanged() => Dispatcher.BeginInvoke(new Action(RefreshLicense));

    /// <summary>Show whatever the license state is right now.</summary>
    private void RefreshLicense()
    {
        var license = _controller.License;
        // Whether the license is unlocked decides which controls show: the buy, key and offline
        // panels, or the deactivate button. The title tells a running trial from an ended one only
        // while the license is locked.
        var unlocked = license.IsUnlocked;

        LicenseTitle.Text = unlocked ? "Full version" : license.TrialOver ? "Trial ended" : "Free trial";
        LicenseStatusText.Text = license.StatusText();

        BuyPanel.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
        BuyButton.Content = "Buy the full version – " + ProductLicensing.PriceText;

        DeactivateButton.Visibility = unlocked ? Visibility.Visible : Visibility.Collapsed;

        KeyCard.Visibility = OfflineCard.Visibility = unlocked ? Visibility.Collapsed : Visibility.Visible;
        // The saved key is filled in only when the box is empty, so a refresh never overwrites a
        // key being typed.
        if (!unlocked && string.IsNullOrEmpty(KeyBox.Text) && Settings.LicenseKey is not null)
            KeyBox.Text = Settings.LicenseKey;

        // The request code is read again on every refresh.
        RequestCodeBox.Text = license.RequestCode();
    }

    private void SetActivateStatus(string text, bool error)
    {
        // Empty text hides the status line. Error text gets a fixed colour, and other text returns
        // to the colour from the style.
        ActivateStatus.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        ActivateStatus.Text = text;
        if (error)
            ActivateStatus.Foreground = new SolidColorBrush(Color.FromRgb(209, 52, 56));
        else
            // Back to the foreground colour the style gives normal text.
            ActivateStatus.ClearValue(TextBlock.ForegroundProperty);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the request is awaited, so it can't be sent twice; the
        // finally block enables it again whether the call returns or throws. Any earlier machine
        // list is cleared first.
        ActivateButton.IsEnabled = false;
        MachineList.Children.Clear();
        SetActivateStatus("Activating…", false);

        try
        {
            var outcome = await _controller.License.ActivateAsync(KeyBox.Text);

            SetActivateStatus(outcome.Message, !outcome.Success);

            // Only the server's machine_limit error brings up the list of other computers.
            if (outcome.Server?.Error == "machine_limit")
                ShowMachineList(outcome.Server.Activations);
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Lists the computers that already have the key, with a button each to
    /// deactivate it - and activate this one instead.
    /// </summary>
    private void ShowMachineList(IReadOnlyList<RemoteActivation> activations)
    {
        MachineList.Children.Clear();

        foreach (var machine in activations)
        {
            // Each row holds the text in a stretching column and the button in an auto-width
            // column to its right.
            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = string.IsNullOrWhiteSpace(machine.MachineName) ? "Unnamed computer" : machine.MachineName;
            var text = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Text = $"{name}  ·  activated {machine.ActivatedUtc.ToLocalTime():d}, "
                       + $"last checked in {machine.LastSeenUtc.ToLocalTime():d}",
            };
            row.Children.Add(text);

            var button = new Button
            {
                Content = "Deactivate it",
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(button, 1);
            // The aid and name are copied for each machine, so each button's handler acts on its
            // own row.
            var aid = machine.Aid;
            button.Click += async (_, _) =>
            {
                if (MessageBox.Show(this,
                        $"Deactivate ChordPlayer on {name}, and activate it here instead?",
                        "Move license", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                    != MessageBoxResult.OK)
                    return;

                button.IsEnabled = false;
                // Deactivation uses the key currently in KeyBox. On failure the message is shown
                // and the button is enabled again for another try.
                var outcome = await _controller.License.DeactivateOtherAsync(KeyBox.Text, aid);
                if (!outcome.Success)
                {
                    SetActivateStatus(outcome.Message, true);
                    button.IsEnabled = true;
                    return;
                }

                // Once a slot is freed, the normal activation runs again; it clears this list and
                // shows the new outcome.
                Activate_Click(this, new RoutedEventArgs());
            };
            row.Children.Add(button);

            MachineList.Children.Add(row);
        }
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Deactivate ChordPlayer on this computer? It goes back to the trial "
                + "here, and your key can be used on another computer.",
                "Deactivate", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
            != MessageBoxResult.OK)
            return;

        // The button is disabled only while the call is awaited, and the outcome decides the
        // message box icon.
        DeactivateButton.IsEnabled = false;
        var outcome = await _controller.License.DeactivateThisPcAsync();
        DeactivateButton.IsEnabled = true;

        MessageBox.Show(this, outcome.Message, "ChordPlayer", MessageBoxButton.OK,
            outcome.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
        => OpenUrl(_controller.License.Product.BuyPage);

    private void OfflineLink_Click(object sender, RoutedEventArgs e)
        => OpenUrl(_controller.License.Product.OfflinePage);

    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        // Setting the clipboard can throw when another program holds it; the error message is
        // shown instead.
        try { Clipboard.SetText(RequestCodeBox.Text); }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ChordPlayer");
        }
    }

    private void ApplyOffline_Click(object sender, RoutedEventArgs e)
    {
        // The pasted offline license is checked together with the key in KeyBox.
        var outcome = _controller.License.ApplyOfflineLicense(OfflineLicenseBox.Text, KeyBox.Text);
        MessageBox.Show(this, outcome.Message, "ChordPlayer", MessageBoxButton.OK,
            outcome.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void OpenUrl(Uri uri)
    {
        try
        {
            // Shell execution hands the address to the system's default handler; the started
            // process object is only disposed.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "ChordPlayer");
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        // An index outside _pages gives null, which falls through to the fretboard topic, the same
        // as the fretboard page itself.
        var page = Nav.SelectedIndex >= 0 && Nav.SelectedIndex < _pages.Length
            ? _pages[Nav.SelectedIndex]
            : null;
        Help.Open(page == PageSound
            ? "chords.html#sound"
            : page == PageChords
                ? "advanced.html#chord-file"
                : page == PageLicense
                    ? "license.html"
                    : page == PageAbout
                        ? "help.html"
                        : "chords.html#fretboard");
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // F1 opens the help topic for the visible page, and the event is marked handled before it
        // is passed on to the base class.
        if (e.Key == System.Windows.Input.Key.F1)
        {
            Help_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
}
