namespace ChordPlayer.Core;

/// <summary>
/// A key by its tonic's <i>spelling</i> as well as its pitch, so C♯ and D♭ are distinct keys.
/// </summary>
public sealed record MusicalKey(Note Tonic)
{
    /// <summary>The tonic's pitch: 0 for C, 1 for C♯ or D♭, 2 for D, and so on up to 11 for B.</summary>
    public int Pitch => Tonic.Pitch;

    /// <summary>Whether this key spells with flats rather than sharps: any flat tonic does, and so do F and C
    /// natural.</summary>
    public bool PrefersFlats => Tonic.Accidental < 0
                             || Tonic.Letter == Note.Parse("F").Letter && Tonic.Accidental == 0
                             || Tonic.Letter == Note.Parse("C").Letter && Tonic.Accidental == 0;

    public string Name(ChordStyle style) => style == ChordStyle.Latin ? Tonic.Latin : Tonic.English;

    /// <summary>The key's name for display, with ♯ and ♭ signs in place of <c>#</c> and <c>b</c>.</summary>
    public string Display(ChordStyle style) =>
        (style == ChordStyle.Latin ? Note.LatinName(Tonic.Letter) : Tonic.LetterChar.ToString())
        + Tonic.AccidentalText.Replace('#', '♯').Replace('b', '♭');

    /// <summary>The key of a given pitch: the natural spelling when there is one, otherwise the one whose
    /// accidental matches <paramref name="preferFlats"/>, falling back to the first key on that pitch.</summary>
    public static MusicalKey ForPitch(int pitch, bool preferFlats = false)
    {
        MusicalKey? fallback = null;
        foreach (var k in All)
        {
            if (k.Pitch != Note.Mod(pitch, 12)) continue;
            // fallback is the first key in All at this pitch, which for a black key is the sharp
            // spelling.
            fallback ??= k;
            // A natural spelling wins whatever preferFlats says: ForPitch(5, true) gives F, while
            // ForPitch(6, true) gives Gb and ForPitch(6) gives F#.
            if (k.Tonic.Accidental == 0) return k;                          // a natural spelling is a letter
            if (preferFlats == (k.Tonic.Accidental < 0)) return k;
        }
        // If no key in All has this pitch, fallback is still null and is returned as null despite
        // the !.
        return fallback!;
    }

    /// <summary>The key whose tonic is exactly this spelling — C# versus D♭ both count, which is the whole point.</summary>
    public static MusicalKey? Find(Note tonic)
    {
        // Whole spellings are compared, so a tonic spelled in a way All doesn't list gives null.
        foreach (var k in All)
            if (k.Tonic == tonic) return k;
        return null;
    }

    /// <summary>
    /// This is always the English name, whatever style is in use.
    /// </summary>
    public override string ToString() => Tonic.English;

    /// <summary>All the keys, C upward by semitone, with both spellings of each black-key pitch.</summary>
    public static IReadOnlyList<MusicalKey> All { get; } =
        new[] { "C", "C#", "Db", "D", "D#", "Eb", "E", "F", "F#", "Gb", "G", "G#", "Ab", "A", "A#", "Bb", "B" }
            .Select(n => new MusicalKey(Note.Parse(n))).ToArray();
}
