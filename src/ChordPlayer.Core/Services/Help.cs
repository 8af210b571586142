using System.ComponentModel;
using System.Diagnostics;

namespace ChordPlayer.Services;

/// <summary>The user manual, on the product's website.</summary>
public static class Help
{
    private static readonly Uri Manual = new("https://chordplayer.example/manual/");

    /// <summary>Opens a page of the manual ("chords.html", "license.html#…"; "" for its contents) in the browser.</summary>
    public static void Open(string page)
    {
        try
        {
            Process.Start(new ProcessStartInfo(new Uri(Manual, page).AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ErrorLog.Write("Opening the manual", ex);
        }
    }
}
