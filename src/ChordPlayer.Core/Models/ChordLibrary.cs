using ChordPlayer.Core;

namespace ChordPlayer.Models;

/// <summary>
/// The user's chord list: fingerings by chord, keyed by root pitch, canonical suffix and bass pitch, so B♭m and
/// A♯m are one chord. Each edit raises <see cref="Changed"/>.
/// </summary>
public sealed class ChordLibrary(IEnumerable<ChordEntry> entries)
{
    private readonly List<ChordEntry> _entries = entries.ToList();

    public event Action? Changed;

    public IReadOnlyList<ChordEntry> Entries => _entries;

    public int FingeringCount => _entries.Sum(e => e.Fingerings.Count);

    public ChordEntry? Find(ChordSymbol chord) =>
        _entries.FirstOrDefault(e => Is(e, chord.RootPitch, chord.Suffix) && e.Symbol.BassPitch == chord.BassPitch);

    /// <summary>The chord without a bass note.</summary>
    public ChordEntry? Find(int rootPitch, string suffix) =>
        _entries.FirstOrDefault(e => Is(e, rootPitch, suffix) && e.Symbol.Bass is null);

    /// <summary>The bass pitches the list has slash chords of this chord over.</summary>
    public IEnumerable<int> BassNotesFor(int rootPitch, string suffix) =>
        _entries.Where(e => Is(e, rootPitch, suffix) && e.Symbol.BassPitch is not null).Select(e => e.Symbol.BassPitch!.Value);

    /// <summary>Adds a fingering at the end of the chord's, and returns its index (the existing one's when it is
    /// already there).</summary>
    public int Add(ChordSymbol chord, Fingering fingering)
    {
        var entry = Find(chord);
        if (entry is null) _entries.Add(entry = new ChordEntry(chord, []));
        var at = entry.Fingerings.IndexOf(fingering);
        if (at < 0)
        {
            entry.Fingerings.Add(fingering);
            at = entry.Fingerings.Count - 1;
        }
        Changed?.Invoke();
        return at;
    }

    public void Replace(ChordSymbol chord, int index, Fingering fingering)
    {
        Fingerings(chord)[index] = fingering;
        Changed?.Invoke();
    }

    public void MakeFirst(ChordSymbol chord, int index)
    {
        var list = Fingerings(chord);
        var fingering = list[index];
        list.RemoveAt(index);
        list.Insert(0, fingering);
        Changed?.Invoke();
    }

    /// <summary>Removes a fingering, and the chord when it was its last.</summary>
    public void Remove(ChordSymbol chord, int index)
    {
        var list = Fingerings(chord);
        list.RemoveAt(index);
        if (list.Count == 0) _entries.Remove(Find(chord)!);
        Changed?.Invoke();
    }

    private List<Fingering> Fingerings(ChordSymbol chord) =>
        (Find(chord) ?? throw new ArgumentException(chord.Name + " isn't in the chord list.")).Fingerings;

    private static bool Is(ChordEntry e, int rootPitch, string suffix) =>
        e.Symbol.RootPitch == Note.Mod(rootPitch, 12) && e.Symbol.Suffix == suffix;
}
