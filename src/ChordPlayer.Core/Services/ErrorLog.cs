namespace ChordPlayer.Services;

/// <summary>Notes what went wrong, with its details, in a file beside the settings.</summary>
public static class ErrorLog
{
    public static string FilePath => Path.Combine(Path.GetDirectoryName(new SettingsStore().FilePath)!, "errors.log");

    public static void Write(string what, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {what}: {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
