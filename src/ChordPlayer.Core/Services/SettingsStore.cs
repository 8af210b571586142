using System.Text.Json;
using ChordPlayer.Models;

namespace ChordPlayer.Services;

/// <summary>
/// Reads and writes the settings file: in the user's application-data folder, or, when a settings file sits
/// beside the program (a portable copy), that one.
/// </summary>
public sealed class SettingsStore
{
    private const string FileName = "settings.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public SettingsStore()
    {
        var portable = Path.Combine(AppContext.BaseDirectory, FileName);
        IsPortable = File.Exists(portable);
        FilePath = IsPortable ? portable : Path.Combine(AppDataFolder, FileName);
    }

    /// <summary>ChordPlayer's own folder in the user's application data: only its files go there.</summary>
    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChordPlayer");

    public string FilePath { get; }

    public bool IsPortable { get; }

    /// <summary>The saved settings; the defaults when there are none or they can't be read.</summary>
    public AppSettings Load()
    {
        AppSettings? settings = null;
        try
        {
            if (File.Exists(FilePath)) settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorLog.Write("Loading the settings", ex);
        }
        settings ??= new AppSettings();
        settings.EnsureDefaults();
        return settings;
    }

    public void Save(AppSettings settings)
    {
        try { Write(FilePath, JsonSerializer.Serialize(settings, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Saving the settings", ex);
        }
    }

    /// <summary>Writes a whole file, so a crash midway leaves the old one rather than half of the new.</summary>
    internal static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, overwrite: true);
    }
}
