namespace ChordPlayer.Core;

/// <summary>
/// A chord shape: the intervals above the root that it is built from, the root
/// being 0 and listed first.
///
/// <c>Optional</c> are the intervals a voicing may leave out.
/// </summary>
public sealed record ChordType(
    string Suffix,
    string Label,
    string LongName,
    int[] Intervals,
    int[] Optional,
    ChordQuality Quality,
    ChordQuality[] AlsoIn,
    bool InOriginalList = true)
{
    /// <summary>The intervals folded into one octave, each once.</summary>
    public IEnumerable<int> PitchClasses => Intervals.Select(i => i % 12).Distinct();

    /// <summary>The intervals a voicing must contain.</summary>
    public IEnumerable<int> Required => Intervals.Where(i => !Optional.Contains(i));

    /// <summary>
    /// 7sus4 owns Suspended and is also listed under Dominant. AlsoIn must not be null; ChordTypes
    /// passes an empty array when none is given.
    /// </summary>
    public bool IsListedUnder(ChordQuality q) => Quality == q || AlsoIn.Contains(q);

    public string Pretty => ChordTypes.PrettySuffix(Suffix);
}

/// <summary>A finger laid across a range of strings at one fret.</summary>
public readonly record struct Barre(int Fret, int LowString, int HighString, int Finger);
