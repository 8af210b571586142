namespace ChordPlayer.Core;

/// <summary>
/// A note's <i>spelling</i> — its letter and its accidental — independent of its pitch: B♯ and C, and C♭ and
/// B, are the same pitch spelled differently.
/// </summary>
public readonly record struct Note(int Letter, int Accidental)
{
    private const string Letters = "CDEFGAB";

    /// <summary>0 for C, 1 for D, 2 for E, 3 for F, 4 for G, 5 for A, 6 for B.</summary>
    public int Letter { get; init; } = Letter;

    public int Accidental { get; init; } = Accidental;

    /// <summary>The pitch: a number mod 12, C = 0.</summary>
    public int Pitch => Mod(Naturals[Letter] + Accidental, 12);

    /// <summary>The letter as a character: C, D, E, F, G, A or B.</summary>
    public char LetterChar => Letters[Letter];

    /// <summary>The pitch of the natural note on <paramref name="letter"/>, C being 0.</summary>
    public static int NaturalPitch(int letter) => Naturals[Mod(letter, 7)];

    /// <summary>The letter a name's first character spells, or -1.</summary>
    public static int LetterIndex(char c) => Letters.IndexOf(char.ToUpperInvariant(c));

    /// <summary>A letter's solfège name.</summary>
    public static string LatinName(int letter) => LatinNames[Mod(letter, 7)];

    // ---------------------------------------------------------------------------------------------
    //  Reading a name back
    // ---------------------------------------------------------------------------------------------

    /// <summary>The note a name spells — letter first, then any run of accidentals written as <c>#</c>/<c>♯</c>
    /// or <c>b</c>/<c>♭</c>.</summary>
    public static Note Parse(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new FormatException("Empty note name.");

        var letter = LetterIndex(name[0]);
        if (letter < 0) throw new FormatException($"\"{name}\" isn't a note name.");

        var accidental = 0;
        foreach (var c in name.AsSpan(1))
        {
            if (c is '#' or '♯') accidental++;
            else if (c is 'b' or '♭') accidental--;
            else throw new FormatException($"\"{name}\" isn't a note name.");
        }

        return new Note(letter, accidental);
    }

    // =================================================================================================
    //  Transposing and respelling
    // =================================================================================================

    /// <summary>The note that is <paramref name="semitones"/> above this one, spelt on the letter
    /// <paramref name="letterSteps"/> up the alphabet from this one — so Bb transposed by a perfect fifth is
    /// 4 letter-steps (Bb → F) and 7 semitones (→ F), which is F.</summary>
    public Note Transpose(int letterSteps, int semitones)
    {
        var letter = Mod(Letter + letterSteps, 7);
        var pitch = Mod(Pitch + semitones, 12);
        return new Note(letter, Wrap(pitch - NaturalPitch(letter)));
    }

    /// <summary>The same pitch with the simplest spelling: a natural where there is one, otherwise a single
    /// flat when <paramref name="preferFlats"/> and a single sharp when not.</summary>
    public Note Respell(bool preferFlats)
    {
        var pitch = Pitch;
        Note? natural = null, fromFlat = null, fromSharp = null;
        for (var letter = 0; letter < 7; letter++)
        {
            var offset = Wrap(pitch - NaturalPitch(letter));
            if (offset == 0) natural = new Note(letter, 0);
            else if (offset == 1) fromFlat = new Note(letter, 1);
            else if (offset == -1) fromSharp = new Note(letter, -1);
        }
        if (natural is { } n) return n;
        return (preferFlats ? fromSharp ?? fromFlat : fromFlat ?? fromSharp)!.Value;
    }

    /// <summary>This note respelled with <see cref="Respell"/> when it carries more than one accidental, or,
    /// with <paramref name="avoidOddNaturals"/>, when it is one of E♯, B♯, C♭ or F♭; otherwise unchanged.</summary>
    public Note Simplify(bool preferFlats, bool avoidOddNaturals)
    {
        if (Math.Abs(Accidental) > 1) return Respell(preferFlats);
        if (avoidOddNaturals && IsOddNatural) return Respell(preferFlats);

        return this;
    }

    /// <summary>Whether this is E♯, B♯, C♭ or F♭ — a spelling of a natural pitch.</summary>
    public bool IsOddNatural =>    Accidental ==  1 && (Letter == 2 || Letter == 6)
                                || Accidental == -1 && (Letter == 0 || Letter == 3);

    // =================================================================================================
    //  Displaying
    // =================================================================================================

    public string AccidentalText => Accidental > 0 ? new string('#', Accidental) : new string('b', -Accidental);

    /// <summary>The English name: the letter followed by its accidentals.</summary>
    public string English => $"{LetterChar}{AccidentalText}";

    /// <summary>The same note with solfège names — Do, Re, Mi...</summary>
    public string Latin => LatinName(Letter) + AccidentalText;

    public override string ToString() => English;

    internal static int Mod(int a, int m) => (a % m + m) % m;

    /// <summary>Brings a signed number of semitones into -6..+5.</summary>
    internal static int Wrap(int semitones)
    {
        var p = Mod(semitones, 12);
        return p <= 5 ? p : p - 12;
    }

    private static readonly int[] Naturals = [0, 2, 4, 5, 7, 9, 11];
    private static readonly string[] LatinNames = ["Do", "Re", "Mi", "Fa", "Sol", "La", "Si"];
}
