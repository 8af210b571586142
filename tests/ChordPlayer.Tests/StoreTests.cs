/*
 * Exercises the JSON stores in portable mode. Each test writes an empty settings.json beside the
 * test program and deletes every chords*.json file, so SettingsStore and ChordListStore start from
 * the built-in chord list. The tests cover settings that save and load back, fallback on bad
 * settings, chord list edits with their change events, and export and import checks. They also
 * cover restoring the built-in list with a backup, loading a damaged file, and whether each
 * built-in fingering sounds its chord.
 */
using ChordPlayer.Core;
using ChordPlayer.Models;
using ChordPlayer.Services;

namespace ChordPlayer.Tests;

/// Runs as a portable copy: a settings file beside the test program keeps every file in its folder.
public class StoreTests
{
    private readonly SettingsStore _settings;
    private readonly ChordListStore _chords;

    public StoreTests()
    {
        // This settings.json is what makes the store portable, and writing "{}" also clears what a
        // previous test saved.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"), "{}");
        // Deleting every chords*.json file, exports and backups included, means no saved chord
        // list exists when a test begins.
        foreach (var old in Directory.GetFiles(AppContext.BaseDirectory, "chords*.json")) File.Delete(old);
        _settings = new SettingsStore();
        _chords = new ChordListStore(_settings);
    }

    [Fact]
    public void Settings_are_kept_between_runs()
    {
        Assert.True(_settings.IsPortable);
        var settings = _settings.Load();
        settings.Labels = DotLabels.Intervals;
        settings.StrumMs = 12;
        settings.WindowLeft = -300;
        _settings.Save(settings);

        var loaded = new SettingsStore().Load();

        Assert.Equal(DotLabels.Intervals, loaded.Labels);
        Assert.Equal(12, loaded.StrumMs);
        Assert.Equal(-300, loaded.WindowLeft);
        // RingMs was never set, and it loads back as null rather than as a number.
        Assert.Null(loaded.RingMs);
    }

    [Fact]
    public void Unreadable_or_out_of_range_settings_give_the_defaults()
    {
        File.WriteAllText(_settings.FilePath, "{ \"FretsShown\": 13, \"Volume\": 300, \"Sharps\": true }");
        var fixedUp = _settings.Load();
        // FretsShown 13 comes back as 15 and Volume 300 as 127, while the valid Sharps value is
        // kept.
        Assert.Equal((15, 127, true), (fixedUp.FretsShown, fixedUp.Volume, fixedUp.Sharps));

        File.WriteAllText(_settings.FilePath, "{ \"FretsShown\": ");
        // Truncated JSON loads as a fresh AppSettings, checked here through LastChord.
        Assert.Equal(new AppSettings().LastChord, _settings.Load().LastChord);
    }

    [Fact]
    public void Edits_to_the_chord_list_are_saved_and_load_back()
    {
        var library = _chords.Load();
        var changes = 0;
        library.Changed += () => changes++;
        var am = ChordSymbol.Parse("Am")!;
        var slash = ChordSymbol.Parse("A#m/C#")!;
        var count = library.Find(am)!.Fingerings.Count;

        // Add returns the index of the new fingering, which MakeFirst uses below.
        var added = library.Add(ChordSymbol.Parse("Am")!, Fingering.Parse("x 0 7 5 5 5")!);
        library.Replace(am, 0, Fingering.Parse("5 7 7 5 5 5")!);
        library.MakeFirst(am, added);
        // The same shape typed without spaces counts as a duplicate: Add returns its existing
        // index, 0 after MakeFirst moved it to the front.
        Assert.Equal(0, library.Add(am, Fingering.Parse("x07555")!));
        library.Add(slash, Fingering.Parse("x 4 x 3 6 6")!);
        library.Add(ChordSymbol.Parse("Bbm/Db")!, Fingering.Parse("x 4 3 3 2 x")!);
        // A#m/C# and Bbm/Db share root 10 and bass 1, so both shapes went into one entry and this
        // removes the first of them.
        library.Remove(slash, 0);
        _chords.Save(library);

        // Seven edit calls were made above, the duplicate Add among them, and seven Changed events
        // are expected.
        Assert.Equal(7, changes);
        var loaded = _chords.Load();
        Assert.Null(_chords.LoadProblem);
        // MakeFirst put the added shape first, and the replacement sits in the old first slot,
        // which is now second.
        Assert.Equal(["x 0 7 5 5 5", "5 7 7 5 5 5"], loaded.Find(am)!.Fingerings.Take(2).Select(f => f.Format()));
        // The Am entry found by root 9 and suffix "m" has one shape more, because Replace took an
        // existing slot.
        Assert.Equal(count + 1, loaded.Find(9, "m")!.Fingerings.Count);
        // Mixed sharp and flat spellings find the same entry, where only the remaining shape is
        // left.
        Assert.Equal(["x 4 3 3 2 x"], loaded.Find(ChordSymbol.Parse("A#m/Db")!)!.Fingerings.Select(f => f.Format()));
        Assert.Equal([1], loaded.BassNotesFor(10, "m"));
        Assert.Equal(library.FingeringCount, loaded.FingeringCount);
    }

    [Fact]
    public void Export_then_import_gives_the_same_chords_and_other_files_are_refused()
    {
        var library = _chords.Load();
        library.Add(ChordSymbol.Parse("C7b9#11")!, Fingering.Parse("x 3 2 3 2 2")!);
        var path = Path.Combine(AppContext.BaseDirectory, "chords export.json");

        ChordListStore.Export(library, path);
        var imported = ChordListStore.Import(path);

        // Each compared string joins the name, the fingering text and its style, so the order and
        // the style must both survive the round trip.
        Assert.Equal(library.Entries.Select(e => e.Name + string.Concat(e.Fingerings.Select(f => f + f.Style))),
                     imported.Entries.Select(e => e.Name + string.Concat(e.Fingerings.Select(f => f + f.Style))));
        File.WriteAllText(path, "{ \"chords\": [] }");
        // A file without the format marker is refused.
        Assert.Throws<InvalidDataException>(() => ChordListStore.Import(path));
        File.WriteAllText(path, "{ \"format\": \"ChordPlayer chord list\", \"chords\": [{ \"chord\": \"C\", \"fingerings\": [{ \"frets\": \"1 2\" }] }] }");
        // Even with the marker, a shape with only two frets makes the whole import fail.
        Assert.Throws<InvalidDataException>(() => ChordListStore.Import(path));
    }

    [Fact]
    public void Restoring_the_original_keeps_the_previous_file_as_a_backup()
    {
        // With no saved chord file yet there is nothing to back up, so RestoreBuiltIn returns
        // null.
        Assert.Null(_chords.RestoreBuiltIn(out _));
        var library = _chords.Load();
        library.Remove(ChordSymbol.Parse("C")!, 0);
        _chords.Save(library);

        var backup = _chords.RestoreBuiltIn(out var restored);

        Assert.Equal(Path.GetDirectoryName(_chords.FilePath), Path.GetDirectoryName(backup));
        // The backup holds the edited list, which is one fingering short of the built-in one.
        Assert.Equal(library.FingeringCount, ChordListStore.Import(backup!).FingeringCount);
        Assert.Equal(library.FingeringCount + 1, restored.FingeringCount);
        Assert.Equal(restored.FingeringCount, _chords.Load().FingeringCount);
        // A second restore gives a new backup path rather than reusing the first.
        Assert.NotEqual(backup, _chords.RestoreBuiltIn(out _));
    }

    [Fact]
    public void A_damaged_chord_list_gives_its_problem_and_the_built_in_list()
    {
        File.WriteAllText(_chords.FilePath, "{ \"format\": \"ChordPlayer chord list\", \"chords\": [");

        var library = _chords.Load();

        Assert.NotNull(_chords.LoadProblem);
        // 36 is the number of entries in the built-in list.
        Assert.Equal(36, library.Entries.Count);
    }

    [Fact]
    public void Every_built_in_fingering_sounds_its_chord()
    {
        foreach (var entry in _chords.Load().Entries)
        {
            var chord = entry.Symbol;
            // The built-in list holds only majors, minors and dominant 7ths, each fingering in
            // Standard style with the root as its lowest note.
            Assert.Contains(chord.Suffix, new[] { "", "m", "7" });
            var required = chord.Intervals.Except(chord.OptionalIntervals).Select(i => (chord.RootPitch + i) % 12);
            foreach (var f in entry.Fingerings)
            {
                Assert.Equal("Standard", f.Style);
                Assert.Equal(chord.RootPitch, f.LowestNote % 12);
                Assert.Subset(chord.PitchClasses.ToHashSet(), f.PitchClasses);
                Assert.Subset(f.PitchClasses, required.ToHashSet());
            }
        }
    }
}
