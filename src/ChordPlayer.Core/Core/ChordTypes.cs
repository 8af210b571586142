/*
 * Holds the fixed table of chord shapes and the helpers that name them for display. Every entry is
 * built through T, which fills in shared empty arrays and defaults, and the table's order is the
 * order readers of All see. Find resolves a canonical suffix through a dictionary built once from
 * All, and ListedUnder filters All by each record's IsListedUnder. IntervalName, ToneName and
 * PrettySuffix turn semitone numbers and ASCII suffixes into the ♭/♯ spellings a chord sheet uses,
 * with ToneName preferring a type's own interval over its octave-folded form.
 */
using System.Text;

namespace ChordPlayer.Core;

/// <summary>
/// The chord shapes the program knows, each listed once under its quality
/// (<see cref="ChordType.Quality"/>), in the order the picker shows them.
/// </summary>
public static class ChordTypes
{
    /// <summary>
    /// Five marks the fifth (7 semitones, named "5" below) as the only optional tone, and None
    /// means nothing may be left out. Records keep these same array instances, so writing into one
    /// changes every entry built with it. Static fields initialise in textual order, so these must
    /// stay above All or T would receive nulls.
    /// </summary>
    private static readonly int[] Five = [7], None = [];
    /// <summary>
    /// The empty AlsoIn list that T substitutes when an entry borrows no other quality.
    /// </summary>
    private static readonly ChordQuality[] Only = [];

    /// <summary>
    /// Builds one entry: a null also becomes Only and original maps to InOriginalList, so most rows
    /// need only the six leading arguments.
    /// </summary>
    private static ChordType T(string suffix, string label, string longName, int[] intervals, int[] optional,
        ChordQuality q, ChordQuality[]? also = null, bool original = true)
        => new(suffix, label, longName, intervals, optional, q, also ?? Only, original);

    /// <summary>
    /// Grouped by quality, with borrowed entries (such as m7b5, also shown under Diminished) kept
    /// in their owner's group; ListedUnder keeps this order. Suffixes must be unique, because
    /// BySuffix is built from this list with ToDictionary, which throws on a repeated key and would
    /// fail the whole class's initialisation.
    /// </summary>
    public static IReadOnlyList<ChordType> All { get; } =
    [
        T("",        "major",   "major",                                new[]{0,4,7},          None, ChordQuality.Major),
        T("6",       "6",       "sixth",                                new[]{0,4,7,9},        Five, ChordQuality.Major),
        T("6/9",     "6/9",     "six nine",                             new[]{0,4,7,9,14},     Five, ChordQuality.Major),
        T("M7",      "maj7",    "major seventh",                        new[]{0,4,7,11},       Five, ChordQuality.Major),
        T("M9",      "maj9",    "major ninth",                          new[]{0,4,7,11,14},    Five, ChordQuality.Major),
        T("M13",     "maj13",   "major thirteenth",                     new[]{0,4,7,11,14,21}, [7,14], ChordQuality.Major, original: false),
        T("add9",    "add9",    "add nine",                             new[]{0,4,7,14},       Five, ChordQuality.Major),
        T("(b5)",    "♭5",      "flat five",                            new[]{0,4,6},          None, ChordQuality.Major),
        T("M7b5",    "maj7♭5",  "major seventh flat five",              new[]{0,4,6,11},       None, ChordQuality.Major),

        T("m",       "minor",   "minor",                                new[]{0,3,7},          None, ChordQuality.Minor),
        T("m6",      "m6",      "minor sixth",                          new[]{0,3,7,9},        Five, ChordQuality.Minor),
        T("m6/9",    "m6/9",    "minor six nine",                       new[]{0,3,7,9,14},     Five, ChordQuality.Minor),
        T("m7",      "m7",      "minor seventh",                        new[]{0,3,7,10},       Five, ChordQuality.Minor),
        T("m9",      "m9",      "minor ninth",                          new[]{0,3,7,10,14},    Five, ChordQuality.Minor),
        T("m11",     "m11",     "minor eleventh",                       new[]{0,3,7,10,14,17}, [7,14], ChordQuality.Minor),
        T("m13",     "m13",     "minor thirteenth",                     new[]{0,3,7,10,14,21}, [7,14], ChordQuality.Minor, original: false),
        T("m(add9)", "m(add9)", "minor add nine",                       new[]{0,3,7,14},       Five, ChordQuality.Minor, original: false),
        T("m(M7)",   "m(maj7)", "minor major seventh",                  new[]{0,3,7,11},       Five, ChordQuality.Minor),
        T("m9(M7)",  "m9(maj7)","minor ninth, major seventh",           new[]{0,3,7,11,14},    Five, ChordQuality.Minor),
        T("m7b5",    "m7♭5 (ø)","minor seventh flat five (half-diminished)",new[]{0,3,6,10},   None, ChordQuality.Minor, also: [ChordQuality.Diminished]),
        T("m7#5",    "m7♯5",    "minor seventh sharp five",              new[]{0,3,8,10},       None, ChordQuality.Minor),
        T("m7b9",    "m7♭9",    "minor seventh flat nine",               new[]{0,3,7,10,13},    Five, ChordQuality.Minor),

        T("7",       "7",       "seventh",                               new[]{0,4,7,10},       Five, ChordQuality.Dominant),
        T("9",       "9",       "ninth",                                 new[]{0,4,7,10,14},    Five, ChordQuality.Dominant),
        T("11",      "11",      "eleventh",                              new[]{0,4,7,10,14,17}, [4,7,14], ChordQuality.Dominant),
        T("13",      "13",      "thirteenth",                            new[]{0,4,7,10,14,21}, [7,14], ChordQuality.Dominant),
        T("7b5",     "7♭5",     "seventh flat five",                     new[]{0,4,6,10},       None, ChordQuality.Dominant),
        T("7#5",     "7♯5 (+7)","seventh sharp five",                    new[]{0,4,8,10},       None, ChordQuality.Dominant, also: [ChordQuality.Augmented]),
        T("7b9",     "7♭9",     "seventh flat nine",                     new[]{0,4,7,10,13},    Five, ChordQuality.Dominant),
        T("7#9",     "7♯9",     "seventh sharp nine",                    new[]{0,4,7,10,15},    Five, ChordQuality.Dominant),
        T("7(#5/b9)","7(♯5♭9)","seventh sharp five flat nine",            new[]{0,4,8,10,13},    None, ChordQuality.Dominant, also: [ChordQuality.Augmented]),
        T("9b5",     "9♭5",     "ninth flat five",                       new[]{0,4,6,10,14},    None, ChordQuality.Dominant),
        T("9#5",     "9♯5 (+9)","ninth sharp five",                      new[]{0,4,8,10,14},    None, ChordQuality.Dominant, also: [ChordQuality.Augmented]),
        T("13b9",    "13♭9",    "thirteenth flat nine",                  new[]{0,4,7,10,13,21}, Five, ChordQuality.Dominant),
        T("7#11",    "7♯11",    "seventh sharp eleven",                  new[]{0,4,7,10,18},    Five, ChordQuality.Dominant, original: false),

        T("dim",     "dim",     "diminished",                            new[]{0,3,6},          None, ChordQuality.Diminished, original: false),
        T("o7",      "°7 (dim7)","diminished seventh",                   new[]{0,3,6,9},        None, ChordQuality.Diminished),

        T("+",       "aug (+)", "augmented",                             new[]{0,4,8},          None, ChordQuality.Augmented),

        T("sus2",    "sus2",    "suspended second",                      new[]{0,2,7},          None, ChordQuality.Suspended),
        T("sus4",    "sus4",    "suspended fourth",                      new[]{0,5,7},          None, ChordQuality.Suspended),
        T("7sus4",   "7sus4",   "seventh suspended fourth",              new[]{0,5,7,10},       Five, ChordQuality.Suspended, also: [ChordQuality.Dominant]),
        T("9sus4",   "9sus4",   "ninth suspended fourth",                new[]{0,5,7,10,14},    Five, ChordQuality.Suspended, original: false),

        T("5",       "5 (power)","five (power chord)",                   new[]{0,7},            None, ChordQuality.Power),
        T("7(no3)",  "7(no 3rd)","seventh, no third",                    new[]{0,7,10},         None, ChordQuality.Power),
    ];

    /// <summary>
    /// Ordinal, so lookups are case-sensitive: "M7" and "m7" are different shapes. It must be
    /// declared after All, because initialisers run in source order.
    /// </summary>
    private static readonly Dictionary<string, ChordType> BySuffix =
        All.ToDictionary(t => t.Suffix, StringComparer.Ordinal);

    /// <summary>Looks up a shape by its canonical suffix ("", "m7", "7#11", …). Null if it isn't one.</summary>
    public static ChordType? Find(string canonicalSuffix)
        => BySuffix.GetValueOrDefault(canonicalSuffix);

    /// <summary>The shapes a quality owns, plus those it merely borrows.</summary>
    public static IEnumerable<ChordType> ListedUnder(ChordQuality q)
        => All.Where(t => t.IsListedUnder(q));

    /// <summary>The section heading for a quality ("Major", "Dominant 7", …).</summary>
    public static string QualityName(ChordQuality q) => q switch
    {
        ChordQuality.Major      => "Major",
        ChordQuality.Minor      => "Minor",
        ChordQuality.Dominant   => "Dominant 7",
        ChordQuality.Diminished => "Diminished",
        ChordQuality.Augmented  => "Augmented",
        ChordQuality.Suspended  => "Suspended",
        _                       => "Power",
    };

    /// <summary>
    /// An interval above the chord's root, as the tone a chord sheet names it
    /// ("♭3", "♯9", "♭♭7", …). Intervals beyond those listed are named by their
    /// place within the octave.
    /// </summary>
    public static string IntervalName(int semitones, ChordType? type = null)
        => semitones switch
        {
            0  => "1",
            1  => "♭2",
            2  => "2",
            // Beside a major third, the minor third is the raised ninth.
            3  => type is not null && type.Intervals.Contains(4) ? "♯9" : "♭3",
            4  => "3",
            5  => "4",
            // Beside a perfect fifth, these are extensions rather than altered fifths.
            6  => type is not null && type.Intervals.Contains(7) ? "♯11" : "♭5",
            7  => "5",
            8  => type is not null && type.Intervals.Contains(7) ? "♭13" : "♯5",
            9  => type?.Suffix == "o7" ? "♭♭7" : "6",
            10 => "♭7",
            11 => "7",
            13 => "♭9",
            14 => "9",
            15 => "♯9",
            17 => "11",
            18 => "♯11",
            20 => "♭13",
            21 => "13",
            _  => IntervalName(semitones % 12, type),
        };

    /// <summary>
    /// The tone a chord sheet writes one note of a chord with, by its place above the root.
    /// A note that is one of the type's intervals is named by that interval, so a ninth
    /// stays a ninth rather than a second.
    /// </summary>
    public static string ToneName(int pitchClassAboveRoot, ChordType? type)
    {
        // Reduces the place with Note.Mod before comparing it with each interval folded by % 12.
        int pc = Note.Mod(pitchClassAboveRoot, 12);
        // An interval of the type wins, so the name keeps its octave: for m9 (0,3,7,10,14), a
        // place of 2 matches 14 % 12 and returns IntervalName(14) = "9", and in 7#9 a place of 3
        // matches 15 and gives "♯9". The first matching interval in list order is used.
        if (type is not null)
            foreach (int i in type.Intervals)
                if (i % 12 == pc)
                    return IntervalName(i, type);
        // When no interval matched or type is null, the pitch class is named on its own, still
        // passing type so the ♯9, ♯11, ♭13 and ♭♭7 choices in IntervalName can apply; for example,
        // 6 beside a perfect fifth becomes "♯11".
        return IntervalName(pc, type);
    }

    /// <summary>
    /// A canonical suffix as it is shown — <c>m7♭5</c>, <c>maj7</c>, <c>°7</c>.
    /// </summary>
    public static string PrettySuffix(string suffix)
    {
        // Null and the major suffix "" both show as nothing.
        if (string.IsNullOrEmpty(suffix)) return "";
        string s = suffix;
        // Returned directly, without going through the M and o7 rewrites or the loop.
        if (s == "(b5)") return "(♭5)";
        // The minor-major forms are spelled out first; the leading-M rule below matches only a
        // capital M at the start, so it leaves these minor suffixes alone.
        s = s.Replace("m(M7)", "m(maj7)").Replace("m9(M7)", "m9(maj7)");
        // A leading capital M means major: "M7b5" becomes "maj7b5" here and "maj7♭5" after the
        // loop.
        if (s.StartsWith("M")) s = "maj" + s[1..];
        // Catches any other (M7) still left inside a suffix.
        s = s.Replace("(M7)", "(maj7)");
        // The diminished seventh "o7" becomes "°7", keeping anything after it.
        if (s.StartsWith("o7")) s = "°7" + s[2..];
        var sb = new StringBuilder(s.Length + 2);
        for (int i = 0; i < s.Length; i++)
        {
            // A 'b' becomes a flat only when a digit follows, while '#' always becomes a sharp;
            // "7(#5/b9)" comes out as "7(♯5/♭9)", with the slash kept.
            char c = s[i]; bool nextDigit = i + 1 < s.Length && char.IsDigit(s[i + 1]);
            if (c == 'b' && nextDigit) sb.Append('♭');          // chord-context flat.
            else if (c == '#') sb.Append('♯');
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
