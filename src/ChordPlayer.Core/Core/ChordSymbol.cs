using System.Text.RegularExpressions;

namespace ChordPlayer.Core;

/// <summary>
/// A chord by name: its root, its suffix, the shape <see cref="ChordTypes"/> lists under that suffix (null for a
/// typed chord it doesn't list) and, for a slash chord, the note in the bass.
/// </summary>
public sealed record ChordSymbol(Note Root, string Suffix, ChordType? Type, Note? Bass = null)
{
    /// <summary>A suffix made only of the tokens <see cref="ChordFormula"/> reads.</summary>
    private static readonly Regex Readable = new(
        @"^(?:maj|ma|min|mi|dim|aug|add|sus|13|11|9|7|6|5|4|2|[MmΔ°oø+\-#b(),/])*$", RegexOptions.CultureInvariant);

    /// <summary>Words typed in any case, read in the case <see cref="ChordFormula"/> knows them by.</summary>
    private static readonly Regex Words = new("maj|min|dim|aug|sus|add",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>What follows the last slash of a slash chord: a letter and its accidentals.</summary>
    private static readonly Regex BassNote = new("^[A-Ga-g][#♯b♭]*$", RegexOptions.CultureInvariant);

    /// <summary>Each listed shape with the intervals <see cref="ChordFormula"/> reads in its suffix.</summary>
    private static readonly (ChordType Type, IReadOnlyList<int> Read)[] AsRead =
        ChordTypes.All.Select(t => (t, ChordFormula.Intervals(t.Suffix))).ToArray();

    public int RootPitch => Root.Pitch;

    public int? BassPitch => Bass?.Pitch;

    /// <summary>The intervals above the root: the listed shape's, else those the suffix spells.</summary>
    public IReadOnlyList<int> Intervals => Type?.Intervals ?? ChordFormula.Intervals(Suffix);

    public IReadOnlyList<int> OptionalIntervals => Type?.Optional ?? [];

    /// <summary>The pitch classes the chord sounds, its bass included.</summary>
    public IReadOnlySet<int> PitchClasses
    {
        get
        {
            var set = Intervals.Select(i => Note.Mod(RootPitch + i, 12)).ToHashSet();
            if (BassPitch is { } bass) set.Add(bass);
            return set;
        }
    }

    /// <summary>The canonical name, e.g. <c>Bbm7/F</c>: what is saved, compared and read back by <see cref="Parse"/>.</summary>
    public string Name => Root.English + Suffix + (Bass is { } b ? "/" + b.English : "");

    /// <summary>The name as shown, e.g. <c>B♭m7/F</c>.</summary>
    public string Display => Pretty(Root) + ChordTypes.PrettySuffix(Suffix) + (Bass is { } b ? "/" + Pretty(b) : "");

    /// <summary>The chord in words, e.g. <c>minor seventh chord on B♭, F in the bass</c>.</summary>
    public string LongName => (Type?.LongName ?? ChordTypes.PrettySuffix(Suffix)) + " chord on " + Pretty(Root)
                              + (Bass is { } b ? ", " + Pretty(b) + " in the bass" : "");

    /// <summary>The chord's notes spelled from the root by degree: B♭7 is B♭ D F A♭.</summary>
    public IReadOnlyList<Note> Notes() =>
        Intervals.Select(i => Root.Transpose(Degree(ChordTypes.IntervalName(i, Type)) - 1, i)).ToList();

    /// <summary>The intervals as a chord sheet names them: 1 ♭3 5 ♭7.</summary>
    public IReadOnlyList<string> Formula() => Intervals.Select(i => ChordTypes.IntervalName(i, Type)).ToList();

    private static int Degree(string intervalName) => int.Parse(new string(intervalName.Where(char.IsDigit).ToArray()));

    /// <summary>The note of a pitch: a natural where there is one, else one sharp or one flat.</summary>
    public static Note NoteFor(int pitch, bool sharps) => new Note(0, Note.Mod(pitch, 12)).Respell(preferFlats: !sharps);

    /// <summary>A note as shown: B♭, F♯.</summary>
    public static string Pretty(Note note) => note.English.Replace('#', '♯').Replace('b', '♭');

    /// <summary>
    /// Reads a chord name: a root letter with any ♯ or ♭, a suffix, and an optional <c>/bass</c>. A shape
    /// <see cref="ChordTypes"/> lists is found under its canonical suffix however it was spelled; any other
    /// suffix <see cref="ChordFormula"/> reads keeps a null type. Null when the text isn't a chord.
    /// </summary>
    public static ChordSymbol? Parse(string? text)
    {
        var s = text?.Trim() ?? "";
        if (s.Length == 0 || Note.LetterIndex(s[0]) < 0) return null;

        var end = 1;
        while (end < s.Length && s[end] is '#' or '♯' or 'b' or '♭') end++;
        var root = Note.Parse(s[..end]);
        var rest = s[end..];

        Note? bass = null;
        var slash = rest.LastIndexOf('/');
        if (slash >= 0 && BassNote.IsMatch(rest[(slash + 1)..]))
        {
            bass = Note.Parse(rest[(slash + 1)..]);
            rest = rest[..slash];
        }

        var suffix = Words.Replace(rest.Replace('♯', '#').Replace('♭', 'b').Replace('△', 'Δ')
            .Replace('º', '°').Replace('Ø', 'ø'), m => m.Value.ToLowerInvariant());
        if (ChordTypes.Find(suffix) is { } listed) return new ChordSymbol(root, listed.Suffix, listed, bass);
        if (!Readable.IsMatch(suffix)) return null;
        if (suffix == "Δ") suffix = "M7";

        var read = ChordFormula.Intervals(suffix);
        var type = AsRead.FirstOrDefault(t => t.Read.SequenceEqual(read)).Type;
        return new ChordSymbol(root, type?.Suffix ?? suffix, type, bass);
    }
}
