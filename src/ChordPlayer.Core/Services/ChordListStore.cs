using System.Text.Json;
using ChordPlayer.Core;
using ChordPlayer.Models;

namespace ChordPlayer.Services;

/// <summary>
/// The chord list's file, beside the settings file, and the files it is exported to and imported from. Where
/// there is no file, ChordPlayer's built-in list is used.
/// </summary>
public sealed class ChordListStore(SettingsStore settings)
{
    private const string Format = "ChordPlayer chord list";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string FilePath { get; } = Path.Combine(Path.GetDirectoryName(settings.FilePath)!, "chords.json");

    /// <summary>Why the last <see cref="Load"/> couldn't read the file and used the built-in list; null when it
    /// could.</summary>
    public string? LoadProblem { get; private set; }

    public ChordLibrary Load()
    {
        LoadProblem = null;
        if (!File.Exists(FilePath)) return BuiltIn();
        try
        {
            return Import(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            ErrorLog.Write("Loading the chord list", ex);
            LoadProblem = $"Your chord list couldn't be read ({ex.Message}), so ChordPlayer's original list is in use. The file is {FilePath}.";
            return BuiltIn();
        }
    }

    public void Save(ChordLibrary library) => Export(library, FilePath);

    /// <summary>Puts the built-in list back in the file, keeping the current file as a backup beside it. Returns
    /// the backup's path, or null when there was no file.</summary>
    public string? RestoreBuiltIn(out ChordLibrary library)
    {
        string? backup = null;
        if (File.Exists(FilePath))
        {
            var stem = Path.Combine(Path.GetDirectoryName(FilePath)!, $"chords backup {DateTime.Now:yyyy-MM-dd HHmmss}");
            backup = stem + ".json";
            for (var n = 2; File.Exists(backup); n++) backup = $"{stem} ({n}).json";
            File.Move(FilePath, backup);
        }
        library = BuiltIn();
        Save(library);
        return backup;
    }

    /// <summary>Reads a chord list file. Throws when the file isn't one.</summary>
    public static ChordLibrary Import(string path) => Read(File.ReadAllText(path));

    public static void Export(ChordLibrary library, string path) =>
        SettingsStore.Write(path, JsonSerializer.Serialize(new ListFile(Format, library.Entries.Select(e => new EntryFile(
            e.Name, e.Fingerings.Select(f => new FingeringFile(f.Format(), f.Style)).ToList())).ToList()), Json));

    private static ChordLibrary BuiltIn()
    {
        using var stream = typeof(ChordListStore).Assembly.GetManifestResourceStream("BuiltInChords.json")!;
        return Read(new StreamReader(stream).ReadToEnd());
    }

    private static ChordLibrary Read(string json)
    {
        var file = JsonSerializer.Deserialize<ListFile>(json, Json);
        if (file?.Format != Format || file.Chords is null) throw new InvalidDataException("it isn't a ChordPlayer chord list");
        return new ChordLibrary(file.Chords.Select(c => new ChordEntry(
            ChordSymbol.Parse(c.Chord) ?? throw new InvalidDataException($"\"{c.Chord}\" isn't a chord name"),
            (c.Fingerings ?? []).Select(f => Fingering.Parse(f.Frets, f.Style ?? "Mine")
                ?? throw new InvalidDataException($"\"{f.Frets}\" isn't a fingering of {c.Chord}")))));
    }

    private sealed record ListFile(string? Format, List<EntryFile>? Chords);

    private sealed record EntryFile(string? Chord, List<FingeringFile>? Fingerings);

    private sealed record FingeringFile(string? Frets, string? Style);
}
