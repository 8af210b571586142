/*
 * Drives the install dialog: the constructor compares the running version with any installed copy
 * and picks one of three modes, which set the texts and decide which options show. The primary
 * button either opens the installed copy or installs, while the secondary one chooses to run this
 * copy. Installing first closes any running instance. It then installs per-user in this process,
 * or machine-wide through an elevated helper process, and after a machine install it removes a
 * leftover per-user copy. The caller reads Choice, LaunchPath and DontAskAgain once the window has
 * closed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ChordPlayer.Services;

namespace ChordPlayer.Views;

/// <summary>
/// Offers to install this copy, update an older installed one, or open the installed one.
/// </summary>
public partial class InstallWindow : Window
{
    /// <summary>
    /// Chosen once in the constructor; for example, installed 1.2 with 1.3 running gives Upgrade,
    /// while installed 1.3 or 1.4 gives AlreadyInstalled.
    /// </summary>
    private enum Mode
    {
        Fresh,
        Upgrade,
        AlreadyInstalled,
    }

    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(209, 52, 56));

    /// <summary>
    /// Null when nothing is installed; it is set in Upgrade and AlreadyInstalled mode, and the
    /// null-forgiving uses below rely on that.
    /// </summary>
    private readonly Installer.InstalledInfo? _installed;
    private readonly Mode _mode;
    /// <summary>
    /// True from SetBusy(true) until the work ends, and while it is set the Closing handler cancels
    /// every close.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Keeps its default value if the window closes without either button being used.
    /// </summary>
    public InstallChoice Choice { get; private set; }

    public string? LaunchPath { get; private set; }

    public bool DontAskAgain => DontAskCheck.IsChecked == true;

    public InstallWindow()
    {
        InitializeComponent();

        _installed = Installer.FindInstalled();
        Version current = Installer.CurrentVersion;
        VersionText.Text = "Version " + Installer.FormatVersion(current);

        if (_installed == null)
        {
            _mode = Mode.Fresh;
            HeaderText.Text = "Install ChordPlayer";
            BodyText.Text = "Add ChordPlayer to the Start menu so it's always ready. It installs in seconds, and you can remove it any time from Windows Settings → Apps.";
            PrimaryButton.Content = "Install";
            SecondaryButton.Content = "Run without installing";
        }
        else if (current > _installed.Version)
        {
            _mode = Mode.Upgrade;
            HeaderText.Text = "Update ChordPlayer";
            BodyText.Text = $"Version {Installer.FormatVersion(_installed.Version)} is installed on this PC. " +
                            $"Replace it with version {Installer.FormatVersion(current)}? Your settings are kept.";
            // An update keeps the installed scope (see InstallAsync), so the scope choice is
            // hidden and the desktop option starts from the existing shortcut state.
            ScopePanel.Visibility = Visibility.Collapsed;
            DesktopCheck.Margin = new Thickness(0);
            DesktopCheck.IsChecked = Installer.HasDesktopShortcut(_installed.Scope);
            PrimaryButton.Content = "Update";
            SecondaryButton.Content = "Run without updating";
        }
        else
        {
            _mode = Mode.AlreadyInstalled;
            HeaderText.Text = "ChordPlayer is installed";
            BodyText.Text = _installed.Version > current
                ? "A newer version (" + Installer.FormatVersion(_installed.Version) + ") is already installed on this PC."
                : "This version is already installed on this PC.";
            // There is nothing to configure when opening the installed copy, so the options and
            // the don't-ask checkbox are hidden.
            OptionsCard.Visibility = Visibility.Collapsed;
            DontAskCheck.Visibility = Visibility.Collapsed;
            PrimaryButton.Content = "Open ChordPlayer";
            SecondaryButton.Content = "Run this copy";
        }

        // The window can't be closed while an install is in progress.
        Closing += (object? _, CancelEventArgs e) => e.Cancel = _busy;
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        Choice = InstallChoice.RunThisCopy;
        Close();
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_mode == Mode.AlreadyInstalled)
        {
            Choice = InstallChoice.LaunchInstalled;
            LaunchPath = _installed!.ExePath;
            Close();
            return;
        }
        await InstallAsync();
    }

    private async Task InstallAsync()
    {
        // An update reuses the existing scope; otherwise the radio buttons decide, and anything
        // but Machine means per-user.
        InstallScope scope = _mode == Mode.Upgrade
            ? _installed!.Scope
            : MachineRadio.IsChecked == true ? InstallScope.Machine : InstallScope.User;
        bool desktop = DesktopCheck.IsChecked == true;

        SetBusy(true, _mode == Mode.Upgrade ? "Updating…" : "Installing…");
        try
        {
            // Waits up to 8 seconds on a worker thread so the window stays responsive; if the
            // running copy doesn't close, no install is attempted.
            bool closed = await Task.Run(() => SingleInstance.TryCloseRunning(TimeSpan.FromSeconds(8)));
            if (!closed)
            {
                SetBusy(false, "ChordPlayer is still running. Close its window and try again.", error: true);
                return;
            }

            if (scope == InstallScope.User)
            {
                await Task.Run(() => Installer.Install(InstallScope.User, desktop));
            }
            else
            {
                // The machine-wide install runs in a separate elevated process, and its exit code
                // reports the outcome, with 0 meaning success.
                int code = await Installer.RunElevatedAsync(Installer.InstallWorkerArgs(InstallScope.Machine, desktop));
                if (code == -1223)
                {
                    // The permission prompt was declined.
                    SetBusy(false, "Windows permission was declined. Choose “Just for me” to install without it.", error: true);
                    // Selecting per-user means the next click takes the path that needs no
                    // elevation.
                    UserRadio.IsChecked = true;
                    return;
                }
                if (code != 0)
                {
                    SetBusy(false, $"Installation didn't finish (code {code}). Details were written to {ErrorLog.FilePath}.", error: true);
                    return;
                }

                // A machine-wide install replaces a per-user copy.
                Installer.InstalledInfo? installed = Installer.FindInstalled();
                // Only when FindInstalled now reports a machine install is the per-user copy
                // removed, so a failed machine install never costs the user their existing copy.
                if (installed != null && installed.Scope == InstallScope.Machine &&
                    File.Exists(Installer.ExePathFor(InstallScope.User)))
                {
                    await Task.Run(() => Installer.Uninstall(InstallScope.User));
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the steps above is logged and shown, and the window stays open
            // for another try.
            ErrorLog.Write("Installing", ex);
            SetBusy(false, "Installation failed: " + ex.Message, error: true);
            return;
        }

        // Must be cleared before Close, since SetBusy(true) left _busy set and the Closing handler
        // would otherwise cancel the close.
        _busy = false;
        Choice = InstallChoice.LaunchInstalled;
        LaunchPath = Installer.ExePathFor(scope);
        Close();
    }

    private void SetBusy(bool busy, string message, bool error = false)
    {
        _busy = busy;
        // Disabling the options card as well stops scope or shortcut changes while the install
        // runs.
        PrimaryButton.IsEnabled = SecondaryButton.IsEnabled = OptionsCard.IsEnabled = !busy;
        StatusText.Visibility = Visibility.Visible;
        StatusText.Text = message;
        if (error)
        {
            StatusText.Foreground = ErrorBrush;
            return;
        }
        // Removes the error color left by an earlier failure, so normal messages return to the
        // default foreground.
        StatusText.ClearValue(TextBlock.ForegroundProperty);
    }
}
