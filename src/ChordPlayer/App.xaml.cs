using System.Diagnostics;
using System.IO;
using System.Windows;
using ChordPlayer.Core;
using ChordPlayer.Services;
using ChordPlayer.Views;

namespace ChordPlayer;

/// <summary>
/// The WPF app. Nothing happens until <see cref="OnStartup"/> decides what this copy of
/// ChordPlayer is being asked to do — only one copy of it ever does anything (see
/// <see cref="SingleInstance"/>), and a copy that was started with an instruction hands it
/// to the one that is already running.
/// </summary>
public partial class App : Application
{
    private const string Usage =
        "ChordPlayer.exe [options]\r\n" +
        "\r\n" +
        "      --chord <name>       Show a chord, e.g. --chord Em/G\r\n" +
        "      --play               With --chord: strum it, even if strumming on choosing is off\r\n" +
        "      --no-activate        With --chord: don't take the focus from the program you're in\r\n" +
        "      --settings           Open Settings\r\n" +
        "      --quit               Exit ChordPlayer\r\n" +
        "  -h, --help               Show this help\r\n" +
        "\r\n" +
        "License\r\n" +
        "      --activate <key>     Activate a license key on this PC\r\n" +
        "\r\n" +
        "Installation\r\n" +
        "      --install            Install or update ChordPlayer on this PC\r\n" +
        "      --uninstall          Remove it (add --quiet to skip questions)\r\n" +
        "\r\n" +
        "When ChordPlayer is already running, these commands go to the running copy.";

    private SingleInstance? _instance;
    private AppController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Subscribed before any other step, so a failure in the install dialogs or the worker
        // branches is also logged and shown rather than ending the process silently.
        DispatcherUnhandledException += OnUnhandledException;

        if (!CommandLine.TryParse(e.Args, out var options, out var commandLineProblem))
        {
            MessageBox.Show(
                commandLineProblem + "\n\n" + Usage,
                "ChordPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Exit code 2 marks a command-line error; help ends with the default code 0.
            Shutdown(exitCode: 2);
            return;
        }
        if (options.ShowHelp)
        {
            MessageBox.Show(Usage, "ChordPlayer – command line",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // The installer and the uninstaller start this program to do a job and exit. These
        // branches must come before anything that shows a window.
        if (options.InstallWorker is { } installScope)
        {
            // The worker's result becomes this process's exit code: 0 on success, 1 on failure.
            Shutdown(RunInstallWorker(installScope, desktop: !options.NoDesktop));
            return;
        }
        if (options.UninstallWorker is { } uninstallScope)
        {
            // The uninstall worker always exits with code 0; any failure is only logged and,
            // unless quiet, shown.
            RunUninstallWorker(uninstallScope, options.ParentPid, options.Quiet);
            Shutdown();
            return;
        }
        if (options.Uninstall)
        {
            StartUninstall(options.Quiet);
            Shutdown();
            return;
        }

        if (options.Install || ShouldOfferInstall(options))
        {
            // OfferInstall() may start the installed copy instead, so this one must then stop
            // here rather than also opening a window of its own.
            if (!OfferInstall()) return;
        }

        // Created only after the install and uninstall branches, so those jobs run even while
        // another copy is running.
        _instance = new SingleInstance();
        if (!_instance.IsPrimary)
        {
            // Another copy is already running. If this one was started with an instruction
            // — "--chord Am", say — hand it over rather than losing it.
            if (!_instance.TrySend(e.Args))
            {
                MessageBox.Show(
                    "ChordPlayer is already running but isn't responding. " +
                    "Close it and try again.",
                    "ChordPlayer", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            Shutdown();
            return;
        }

        System.Windows.Forms.Application.EnableVisualStyles();

        _controller = new AppController();
        _controller.Initialize();
        // BeginInvoke puts the handling on the UI thread, whatever thread raises the event,
        // because it opens and changes windows.
        _instance.ArgumentsReceived += args => Dispatcher.BeginInvoke(() =>
            _controller.HandleForwardedArgs(args));
        // Listening starts only after the controller exists and the handler is attached, so an
        // instruction arriving early still has something to carry it out.
        _instance.StartListening();
        // firstLaunch is true only here, so a chord list load problem is reported once and not
        // again for forwarded commands.
        _controller.HandleCommand(options, firstLaunch: true);
    }

    /// <summary>
    /// Nothing was asked of this copy and it isn't installed anywhere yet — the usual case of
    /// double-clicking a downloaded exe. Worth asking once, but never nag: decline forever and
    /// it stops asking.
    /// </summary>
    private static bool ShouldOfferInstall(CommandOptions options)
    {
        if (!options.IsEmpty) return false;
        if (Installer.IsRunningInstalledCopy || Installer.IsDevelopmentBuild) return false;
        // Reads the settings file directly because the controller, which normally owns the
        // settings, doesn't exist yet.
        return !new SettingsStore().Load().InstallPromptDisabled;
    }

    /// <summary>
    /// Returns false when this copy should exit instead of starting normally.
    /// </summary>
    private bool OfferInstall()
    {
        var window = new InstallWindow();
        window.ShowDialog();

        // Only running this copy records the choice not to be asked again.
        if (window.Choice == InstallChoice.RunThisCopy && window.DontAskAgain)
        {
            var store = new SettingsStore();
            var settings = store.Load();
            settings.InstallPromptDisabled = true;
            store.Save(settings);
        }

        switch (window.Choice)
        {
            case InstallChoice.RunThisCopy:
                return true;
            case InstallChoice.LaunchInstalled:
                if (window.LaunchPath is not null)
                {
                    try
                    {
                        // Shell execute starts the path as if it were double-clicked. The using
                        // only releases the Process handle; it doesn't wait for the installed
                        // copy.
                        using var started = Process.Start(new ProcessStartInfo(window.LaunchPath)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        ErrorLog.Write("Starting installed copy", ex);
                        MessageBox.Show("ChordPlayer was installed, but couldn't be started: " +
                                        ex.Message, "ChordPlayer");
                    }
                }
                break;
        }
        // Every choice other than RunThisCopy ends this copy, even when the installed copy
        // couldn't be started.
        Shutdown();
        return false;
    }

    // Does the install without any window; the exit code tells the installer how it went.
    private static int RunInstallWorker(InstallScope scope, bool desktop)
    {
        try
        {
            Installer.Install(scope, desktop);
            return 0;
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Install worker", ex);
            return 1;
        }
    }

    // Only the asking happens here; a separate worker process does the removal.
    private static void StartUninstall(bool quiet)
    {
        var installed = Installer.FindInstalled();
        if (installed is null)
        {
            if (!quiet)
                MessageBox.Show("ChordPlayer isn't installed on this PC.", "Uninstall ChordPlayer");
            return;
        }

        var deleteSettings = false;
        if (!quiet)
        {
            if (MessageBox.Show("Remove ChordPlayer from this PC?", "Uninstall ChordPlayer",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            deleteSettings = MessageBox.Show(
                "Also delete your ChordPlayer settings and chord list?\n\nChoose No to keep " +
                "them in case you install ChordPlayer again.",
                "Uninstall ChordPlayer", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        // Whether or not the running copy closes within 8 seconds, uninstall goes ahead; the
        // worker also waits for its parent process to exit.
        SingleInstance.TryCloseRunning(TimeSpan.FromSeconds(8));

        if (!Installer.StartUninstallWorker(installed.Scope, quiet))
        {
            if (!quiet)
                MessageBox.Show("Uninstall was cancelled.", "Uninstall ChordPlayer");
            return;
        }
        // Settings are deleted only once the worker has started, so a cancelled uninstall keeps
        // them. With quiet, deleteSettings stays false and they are always kept.
        if (!deleteSettings) return;

        try { Directory.Delete(SettingsStore.AppDataFolder, recursive: true); }
        catch (Exception ex) { ErrorLog.Write("Removing settings", ex); }
    }

    /// <summary>
    /// The helper that outlives the running program. Waits for it to close before uninstalling.
    /// </summary>
    private static void RunUninstallWorker(InstallScope scope, int? parentPid, bool quiet)
    {
        try
        {
            if (parentPid is { } pid)
            {
                // Waits at most 15 seconds, then uninstalls anyway. GetProcessById throws
                // ArgumentException when no process has that id.
                try { Process.GetProcessById(pid).WaitForExit(15_000); }
                catch (ArgumentException) { }   // already gone
            }
            Installer.Uninstall(scope);
            if (!quiet)
                MessageBox.Show("ChordPlayer has been removed from this PC.", "Uninstall ChordPlayer",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ErrorLog.Write("Uninstall worker", ex);
            if (!quiet)
                MessageBox.Show("Uninstall didn't finish: " + ex.Message, "Uninstall ChordPlayer");
        }
        finally
        {
            // Runs whether the uninstall succeeded or failed.
            Installer.DeleteSelfAfterExit();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _controller?.Dispose();
        _instance?.Dispose();
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        ErrorLog.Write("Unhandled", e.Exception);
        // Marking the exception handled keeps the dispatcher running after the message box closes.
        e.Handled = true;   // best effort: stay up rather than vanish without explanation
        MessageBox.Show(
            "Something went wrong:\n\n" + e.Exception.Message +
            "\n\nDetails were saved to " + ErrorLog.FilePath,
            "ChordPlayer", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
