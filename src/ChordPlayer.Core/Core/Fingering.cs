namespace ChordPlayer.Core;

/// <summary>
/// One way of playing a chord: six frets, one per string, low E first. <c>-1</c> is muted.
/// </summary>
public sealed class Fingering : IEquatable<Fingering>
{
    /// <summary>The value of a string that isn't played.</summary>
    public const int Muted = -1;

    public const int StringCount = 6;
    public const int MaxFret = 24;

    private readonly int[] _frets;

    /// <summary>A fingering from six frets. More are dropped, negative frets become muted and anything past
    /// the last fret is clamped; fewer than six throw. <see cref="TryParse"/> is the strict door to use when
    /// the text came from outside.</summary>
    public Fingering(IEnumerable<int> frets, string style = "Mine")
    {
        // Only the first six values are kept. A negative fret becomes Muted and a fret past
        // MaxFret is clamped, so -3 turns into -1 and 30 into 24. Out-of-range frets never throw.
        _frets = frets.Take(StringCount).Select(f => f < 0 ? Muted : Math.Min(f, MaxFret)).ToArray();
        // This check runs after Take, so fewer than six values throw while extra ones have already
        // been dropped.
        if (_frets.Length != StringCount) throw new ArgumentException("A fingering needs six strings.");
        Style = style;
    }

    /// <summary>Which collection this fingering came from. Display metadata, nothing to do with the music.</summary>
    public string Style { get; }

    /// <summary>The six frets, low E first.</summary>
    public IReadOnlyList<int> Frets => _frets;

    public int this[int stringIndex] => _frets[stringIndex];

    // ---- editing -------------------------------------------------------------------------------

    /// <summary>This fingering with one string's fret changed. The style becomes <paramref name="style"/>, or
    /// <c>Mine</c> when none is given.</summary>
    public Fingering With(int stringIndex, int fret, string? style = null)
    {
        // The clone leaves this instance unchanged, which keeps fingerings immutable.
        var f = (int[])_frets.Clone();
        f[stringIndex] = fret;
        // The new fret goes back through the constructor, so it is clamped the same way. The style
        // resets to Mine rather than carrying over this one's.
        return new Fingering(f, style ?? "Mine");
    }

    public Fingering WithStyle(string style) => new(_frets, style);

    public bool IsEmpty => _frets.All(f => f == Muted);
    /// <summary>
    /// Open strings count as sounding, and only muted ones don't.
    /// </summary>
    public int SoundingCount => _frets.Count(f => f >= 0);

    // ---- what this shape sounds like ------------------------------------------------------------

    /// <summary><paramref name="stringIndex"/>'s note as a MIDI number, or null when that string is muted.</summary>
    public int? NoteOn(int stringIndex) =>
        _frets[stringIndex] < 0 ? null : OpenStrings[stringIndex] + _frets[stringIndex];

    /// <summary>The sounding strings, low to high, as MIDI note numbers.</summary>
    public IReadOnlyList<int> MidiNotes()
    {
        var list = new List<int>();
        for (var s = 0; s < StringCount; s++) if (NoteOn(s) is { } n) list.Add(n);
        return list;
    }

    /// <summary>The lowest note this fingering makes — its bass — or null when it's empty.</summary>
    public int? LowestNote => MidiNotes() is { Count: > 0 } notes ? notes.Min() : null;

    /// <summary>Which notes it makes, ignoring octaves.</summary>
    public HashSet<int> PitchClasses => MidiNotes().Select(n => n % 12).ToHashSet();

    // ---- position --------------------------------------------------------------------------------

    /// <summary>The lowest fret this fingering presses, or 0 when it presses none.</summary>
    public int MinFret => _frets.Where(f => f > 0).DefaultIfEmpty(0).Min();

    /// <summary>The highest fret it uses.</summary>
    public int MaxFretUsed => _frets.Where(f => f > 0).DefaultIfEmpty(0).Max();

    /// <summary>Where the hand goes to play it: position one for any shape whose highest fret is no more than
    /// four, otherwise the lowest fret the shape presses.</summary>
    public int Position => MaxFretUsed <= 4 ? 1 : MinFret;

    /// <summary>The string form: six frets, low E first, <c>x</c> for a muted one — what
    /// <see cref="TryParse"/> reads back.</summary>
    public string Format() => string.Join(" ", _frets.Select(f => f < 0 ? "x" : f.ToString()));

    /// <summary>Strings' open pitches, low E first, as MIDI numbers.</summary>
    public static readonly int[] OpenStrings = [40, 45, 50, 55, 59, 64];

    /// <summary>The names of the strings, low E first.</summary>
    public static readonly string[] StringNames = ["E", "A", "D", "G", "B", "E"];

    /// <summary>A fingering with nothing played.</summary>
    public static Fingering Empty { get; } = new([Muted, Muted, Muted, Muted, Muted, Muted], "Mine");

    /// <summary>A fingering with every string played open.</summary>
    public static Fingering AllOpen { get; } = new(new int[StringCount], "Mine");

    // =================================================================================================
    //  Parsing
    // =================================================================================================

    /// <summary>Reads a fingering written as either six frets separated by spaces, commas or dashes (<c>x</c>
    /// for a muted string, low E first) or the six in one run (<c>022100</c>).</summary>
    public static bool TryParse(string? text, out int[] frets)
    {
        // frets is left empty whenever false is returned.
        frets = [];
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();

        // A dash is a separator, so a negative number can never reach int.TryParse here.
        var pieces = s.Split([' ', ',', '-', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var parsed = new List<int>();
        // With six pieces, each must be x, a whole number from 0 to 24, or a single compact
        // letter, so both "x 3 2 0 1 0" and "8 a a 9 8 8" are read.
        if (pieces.Length == StringCount)
        {
            foreach (var p in pieces)
            {
                if (p is "x" or "X") parsed.Add(Muted);
                else if (int.TryParse(p, out var f) && f is >= 0 and <= MaxFret) parsed.Add(f);
                else if (p.Length == 1 && CompactFret(p[0]) is { } v) parsed.Add(v);
                else return false;
            }
        }
        else if (pieces.Length == 1 && s.Length == StringCount)
        {
            // A six-character run is read one compact fret per character, with 'a' to 'o' meaning
            // 10 to 24, as in "x32010".
            foreach (var c in s)
                if (CompactFret(c) is { } v) parsed.Add(v);
                else return false;
        }
        else return false;

        // Every value is already between Muted and MaxFret, so the constructor changes none of
        // them.
        frets = parsed.ToArray();
        return true;
    }

    /// <summary>Reads one fret in the compact form (<c>x</c> muted, <c>0-9</c>, then <c>A</c>... for 10).</summary>
    private static int? CompactFret(char c) => c switch
    {
        'x' or 'X' => Muted,
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'o' => c - 'a' + 10,
        >= 'A' and <= 'O' => c - 'A' + 10,
        _ => null,
    };

    /// <summary>Reads a fingering written as either six frets separated by spaces, commas or dashes (<c>x</c>
    /// for a muted string, low E first) or the six in one run (<c>022100</c>), or null when it isn't one.</summary>
    public static Fingering? Parse(string? text, string style = "Mine") =>
        TryParse(text, out var f) ? new Fingering(f, style) : null;

    public override string ToString() => Format();

    // ---- value equality --------------------------------------------------------------------------

    public bool Equals(Fingering? other) => other is not null && _frets.AsSpan().SequenceEqual(other._frets);
    /// <summary>
    /// Style is left out of both equality and the hash, so two fingerings that differ only in style
    /// are equal.
    /// </summary>
    public override bool Equals(object? obj) => obj is Fingering f && Equals(f);
    public override int GetHashCode()
    {
        var h = 17;
        foreach (var f in _frets) h = h * 31 + f;
        return h;
    }

    // ---- fingering suggestion ---------------------------------------------------------------------------

    /// <summary>A finger for each string — <c>0</c> for open or muted, <c>1</c>–<c>4</c> and up for the
    /// hand's — together with a barre, if one is used, and whether the shape needs a flexible hand.</summary>
    /// <remarks>
    /// With more than four strings pressed, the strings on the lowest fret share finger 1 as a barre when at
    /// least two sit there and no open string lies between them. The remaining strings get the next fingers,
    /// lowest fret first. The shape needs a flexible hand when more than four fingers are used or its frets
    /// span more than four.
    /// </remarks>
    public (int[] Fingers, Barre? Barre, bool NeedsFlexibleHand) SuggestFingers()
    {
        var fingers = new int[StringCount];
        // Only pressed strings are counted here. Open (0) and muted (-1) strings keep finger 0.
        var played = Enumerable.Range(0, StringCount).Where(s => _frets[s] > 0).ToList();
        if (played.Count == 0) return (fingers, null, false);

        Barre? barre = null;
        var nextFinger = 1;
        var remaining = played;

        // A full barre: the lowest frets' strings share one finger.
        if (played.Count > 4)
        {
            // A barre is tried only when five or six strings are pressed.
            var low = played.Min(s => _frets[s]);
            var lowStrings = played.Where(s => _frets[s] == low).ToList();
            var fromString = lowStrings.Min();
            var toString = lowStrings.Max();
            // At least two strings must sit on the lowest fret with no open string from the first
            // to the last of them. A muted string in between doesn't break the barre.
            if (lowStrings.Count >= 2 &&
                Enumerable.Range(fromString, toString - fromString + 1).All(s => _frets[s] != 0))
            {
                // The barre ends at the last string on the lowest fret, unless every string above
                // it is pressed higher, in which case it reaches the top string. For 1 3 3 1 2 3
                // the low strings are 0 and 3, and strings 4 and 5 are higher, so the barre spans
                // 0 to 5.
                var covered = toString;                                // the strings from the barre to the last one
                while (covered + 1 < StringCount && _frets[covered + 1] > low) covered++;
                var span = Math.Max(toString, covered == 5 ? covered : toString);
                barre = new Barre(low, fromString, span, 1);
                foreach (var s in lowStrings) fingers[s] = 1;
                // Strings on the barre fret are already fingered, so the rest are numbered from 2
                // up.
                remaining = played.Where(s => _frets[s] != low).ToList();
                nextFinger = 2;
            }
        }

        // The rest, low frets to high, one finger each. More than four fingers, or a span wider than four
        // frets, say the hand has to stretch.
        foreach (var s in remaining.OrderBy(s => _frets[s]).ThenBy(s => s))
            fingers[s] = nextFinger++;

        // nextFinger - 1 is the highest finger handed out. Five pressed strings with no barre
        // reach finger 5 and so need a flexible hand, as do frets 1 and 6 in one shape (a span of
        // 5).
        var needs = (nextFinger - 1) > 4 || MaxFretUsed - MinFret > 4;
        return (fingers, barre, needs);
    }

    /// <summary>A short description for the editor: <c>No notes</c>, <c>Open</c>, <c>Fret N</c> or
    /// <c>Barre, fret N</c>.</summary>
    public string Describe()
    {
        if (IsEmpty) return "No notes";
        // The barre check comes before the open check, so a barre shape with one open string still
        // reads as a barre.
        if (SuggestFingers().Barre is { } barre) return $"Barre, fret {barre.Fret}";
        if (_frets.Any(f => f == 0) && MaxFretUsed <= 4) return "Open";
        // Once IsEmpty is ruled out, MinFret is 0 only when no string is pressed, meaning the
        // shape has only open and muted strings.
        return MinFret > 0 ? $"Fret {MinFret}" : "Open";
    }
}
