using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ChordPlayer.Services;

/// <summary>What to do once the install window closes. Its default, the window closed, quits.</summary>
public enum InstallChoice
{
    RunThisCopy = 1,
    LaunchInstalled,
}

/// <summary>
/// Installs ChordPlayer on Windows: for the user in their local programs folder, or for everyone in Program Files
/// (through an elevated copy of the program), with a Start-menu shortcut, an optional desktop shortcut and an
/// entry in Apps &amp; features whose uninstall command is <c>ChordPlayer.exe --uninstall</c>.
/// </summary>
public static class Installer
{
    private const string AppName = "ChordPlayer";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ChordPlayer";
    private const string UninstallCopyPrefix = "ChordPlayer uninstall ";

    /// <summary>An installed copy, as its Apps &amp; features entry describes it.</summary>
    public sealed record InstalledInfo(InstallScope Scope, Version Version, string ExePath);

    public static string CurrentExe => Environment.ProcessPath!;

    public static Version CurrentVersion => Version.Parse(FormatVersion(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0)));

    /// <summary>"2.0.1".</summary>
    public static string FormatVersion(Version version) => $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";

    public static bool IsRunningInstalledCopy =>
        Enum.GetValues<InstallScope>().Any(scope => SamePath(CurrentExe, ExePathFor(scope)));

    /// <summary>Run from a build's output folder, where offering to install would only get in the way.</summary>
    public static bool IsDevelopmentBuild =>
        Regex.IsMatch(CurrentExe, @"[\\/]bin[\\/](Debug|Release)[\\/]", RegexOptions.IgnoreCase);

    public static string ExePathFor(InstallScope scope) => Path.Combine(FolderFor(scope), AppName + ".exe");

    public static bool HasDesktopShortcut(InstallScope scope) => File.Exists(DesktopShortcut(scope));

    /// <summary>The installed copy, the one for everyone first; null when there is none.</summary>
    public static InstalledInfo? FindInstalled()
    {
        foreach (var scope in new[] { InstallScope.Machine, InstallScope.User })
        {
            using var key = Hive(scope).OpenSubKey(UninstallKey);
            if (key?.GetValue("InstallLocation") is string folder
                && Version.TryParse(key.GetValue("DisplayVersion") as string, out var version)
                && File.Exists(Path.Combine(folder, AppName + ".exe")))
                return new InstalledInfo(scope, version, Path.Combine(folder, AppName + ".exe"));
        }
        return null;
    }

    /// <summary>Copies this program into place and adds its shortcuts and its Apps &amp; features entry. For
    /// everyone, this needs the elevated worker (<see cref="InstallWorkerArgs"/>).</summary>
    public static void Install(InstallScope scope, bool desktop)
    {
        var folder = FolderFor(scope);
        if (!SamePath(AppContext.BaseDirectory, folder)) CopyProgram(folder);
        var exe = ExePathFor(scope);

        CreateShortcut(StartMenuShortcut(scope), exe);
        if (desktop) CreateShortcut(DesktopShortcut(scope), exe);
        else if (File.Exists(DesktopShortcut(scope))) File.Delete(DesktopShortcut(scope));

        using var key = Hive(scope).CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", AppName);
        key.SetValue("DisplayVersion", FormatVersion(CurrentVersion));
        key.SetValue("DisplayIcon", exe);
        key.SetValue("Publisher", "Larkspur Audio");
        key.SetValue("InstallLocation", folder);
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
        key.SetValue("NoModify", 1);
        key.SetValue("NoRepair", 1);
    }

    /// <summary>Removes the shortcuts, the Apps &amp; features entry and the program's folder.</summary>
    public static void Uninstall(InstallScope scope)
    {
        foreach (var shortcut in new[] { StartMenuShortcut(scope), DesktopShortcut(scope) })
            if (File.Exists(shortcut)) File.Delete(shortcut);
        Hive(scope).DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        if (Directory.Exists(FolderFor(scope))) Directory.Delete(FolderFor(scope), recursive: true);
    }

    /// <summary>The command line of the worker that installs without a window.</summary>
    public static string InstallWorkerArgs(InstallScope scope, bool desktop) =>
        $"--install-worker {Word(scope)}" + (desktop ? "" : " --no-desktop");

    /// <summary>Runs this program elevated and returns its exit code; -1223 when the permission prompt is declined.</summary>
    public static async Task<int> RunElevatedAsync(string args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(CurrentExe, args) { UseShellExecute = true, Verb = "runas" })!;
            await process.WaitForExitAsync();
            return process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return -1223;
        }
    }

    /// <summary>Starts the uninstall worker from a copy of the program outside its install folder, elevated for
    /// everyone's install. False when that is cancelled.</summary>
    public static bool StartUninstallWorker(InstallScope scope, bool quiet)
    {
        var copy = Path.Combine(Path.GetTempPath(), UninstallCopyPrefix + Guid.NewGuid().ToString("N")[..8]);
        CopyProgram(copy);
        var args = $"--uninstall-worker {Word(scope)} --parent-pid {Environment.ProcessId}" + (quiet ? " --quiet" : "");
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(copy, AppName + ".exe"), args)
            {
                UseShellExecute = true,
                Verb = scope == InstallScope.Machine ? "runas" : "",
            })?.Dispose();
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            Directory.Delete(copy, recursive: true);
            return false;
        }
    }

    /// <summary>When this is the uninstall worker's copy, deletes it once the program has exited.</summary>
    public static void DeleteSelfAfterExit()
    {
        var folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (!Path.GetFileName(folder).StartsWith(UninstallCopyPrefix) || !SamePath(Path.GetDirectoryName(folder)!, Path.GetTempPath()))
            return;
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 4 localhost > nul & rd /s /q \"{folder}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath(),
        })?.Dispose();
    }

    private static string Word(InstallScope scope) => scope.ToString().ToLowerInvariant();

    private static string FolderFor(InstallScope scope) => Path.Combine(scope == InstallScope.Machine
        ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), AppName);

    private static string StartMenuShortcut(InstallScope scope) => Path.Combine(Environment.GetFolderPath(
        scope == InstallScope.Machine ? Environment.SpecialFolder.CommonPrograms : Environment.SpecialFolder.Programs), AppName + ".lnk");

    private static string DesktopShortcut(InstallScope scope) => Path.Combine(Environment.GetFolderPath(
        scope == InstallScope.Machine ? Environment.SpecialFolder.CommonDesktopDirectory : Environment.SpecialFolder.DesktopDirectory),
        AppName + ".lnk");

    private static RegistryKey Hive(InstallScope scope) => scope == InstallScope.Machine ? Registry.LocalMachine : Registry.CurrentUser;

    private static bool SamePath(string a, string b) => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies the program's files: its whole build folder, or a lone single-file program by itself (it
    /// may sit among other downloads). A portable copy's own settings, chord list and log stay behind.</summary>
    private static void CopyProgram(string to)
    {
        var from = AppContext.BaseDirectory;
        var files = File.Exists(Path.Combine(from, AppName + ".dll"))
            ? Directory.GetFiles(from, "*", SearchOption.AllDirectories)
            : [CurrentExe];
        foreach (var file in files)
        {
            if (Path.GetFileName(file) is "settings.json" or "errors.log" || Path.GetFileName(file).StartsWith("chords")) continue;
            var target = Path.Combine(to, SamePath(file, CurrentExe) ? AppName + ".exe" : Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>A Windows shortcut (.lnk) to <paramref name="target"/>, made by the Windows Script Host.</summary>
    private static void CreateShortcut(string path, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        var link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        link.Save();
    }
}
