using System.Text.RegularExpressions;

namespace ChordPlayer.Core;

/// <summary>
/// Turns a chord suffix into the set of intervals (in semitones above the root) it contains.
///
/// Order of precedence is observable: diminished and half-diminished prefixes set the third,
/// fifth and seventh first, extensions add the seventh and the degrees below them, <c>6</c>,
/// <c>add</c> and <c>sus</c> tokens add their degrees, and the altered fifths, ninths,
/// elevenths and thirteenths replace their natural degrees last.
/// </summary>
public static class ChordFormula
{
    /// <remarks>
    /// A minor prefix: <c>min</c>, <c>mi</c>, <c>m</c> (but not <c>maj</c> or <c>ma</c>), or a
    /// <c>-</c> not followed by a digit.
    /// </remarks>
    private static readonly Regex MinorStart = new(@"^(?:min|Min|MIN|mi|m(?!aj|a)|-(?![0-9]))",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The diminished and half-diminished counterpart of <see cref="MinorStart"/>.
    /// </summary>
    private static readonly Regex DimStart = new(@"^(?:dim|Dim|DIM|°|º|o|ø|Ø)",
        RegexOptions.CultureInvariant);

    /// <summary>Whether <paramref name="suffix"/> starts with a minor prefix.</summary>
    public static bool SuffixIsMinor(string suffix) => MinorStart.IsMatch(suffix);

    /// <summary>
    /// Whether <paramref name="suffix"/> starts with a minor, diminished or half-diminished prefix.
    /// </summary>
    public static bool SuffixIsMinorOrDiminished(string suffix) =>
        SuffixIsMinor(suffix) || DimStart.IsMatch(suffix);

    /// <summary>
    /// Whether <paramref name="suffix"/> leaves the major default unadjusted — the explicit
    /// complement of every minor, diminished and augmented shape.
    /// </summary>
    public static bool SuffixIsMajor(string suffix) =>
        !SuffixIsMinorOrDiminished(suffix) &&
        !suffix.StartsWith("aug", StringComparison.OrdinalIgnoreCase) &&
        !suffix.StartsWith('+');

    /// <summary>
    /// The distinct intervals <paramref name="suffix"/> implies, in ascending order.
    /// </summary>
    /// <remarks>
    /// The extension match is closed with lookbehinds on <c>#</c>, <c>b</c>, <c>+</c>, <c>-</c>, <c>/</c>,
    /// <c>add</c> and <c>sus</c>, so an altered or added degree never passes for a bare extension.
    /// </remarks>
    public static IReadOnlyList<int> Intervals(string suffix, bool impliedMinor = false)
    {
        string normalized = Normalize(suffix);
        int third = 4;
        int fifth = 7;
        int? seventh = null;
        var additions = new SortedSet<int>();
        bool isSus = false;

        if (impliedMinor || SuffixIsMinor(suffix))
        {
            third = 3;
        }
        if (Regex.IsMatch(normalized, "^(dim|°|o)"))
        {
            third = 3;
            fifth = 6;
            if (Regex.IsMatch(normalized, @"^(dim|°|o)7"))
            {
                seventh = 9;
            }
        }
        if (Regex.IsMatch(normalized, "^(ø)"))
        {
            third = 3;
            fifth = 6;
            seventh = 10;
        }
        if (Regex.IsMatch(normalized, @"^(aug|\+)"))
        {
            fifth = 8;
        }

        bool isMajor = Regex.IsMatch(normalized, "(maj|ma|M|Δ)(7|9|11|13)");
        Match extended = Regex.Match(normalized, "(?<![#b+\\-/]|add|sus)(13|11|9|7)");
        if (extended.Success && !seventh.HasValue)
        {
            // A bare extension (C13) takes the dominant seventh; a major one takes the major's.
            seventh = isMajor ? 11 : 10;
            int numeral = int.Parse(extended.Value);
            if (numeral >= 9) additions.Add(14);
            if (numeral >= 11) additions.Add(17);
            if (numeral >= 13) additions.Add(21);
        }
        else if (isMajor && !seventh.HasValue)
        {
            // A major extension the bare match skipped: a major seventh only.
            seventh = 11;
        }

        if (Regex.IsMatch(normalized, "(?<![0-9])6"))
        {
            additions.Add(9);
        }
        if (Regex.IsMatch(normalized, "add9|add2|(?<![0-9/#b]|sus)2(?![0-9])|/9"))
        {
            additions.Add(14);
        }
        if (Regex.IsMatch(normalized, "add4|add11"))
        {
            additions.Add(17);
        }
        if (Regex.IsMatch(normalized, "sus2"))
        {
            isSus = true;
            additions.Add(2);
        }
        else if (Regex.IsMatch(normalized, "sus"))
        {
            isSus = true;
            additions.Add(5);
        }
        if (Regex.IsMatch(normalized, "^5$|^5[^0-9]"))
        {
            isSus = true;
        }
        if (Regex.IsMatch(normalized, "[b\\-]5"))
        {
            fifth = 6;
        }
        if (Regex.IsMatch(normalized, "[#+]5"))
        {
            fifth = 8;
        }

        if (Regex.IsMatch(normalized, "b9"))
        {
            additions.Remove(14);
            additions.Add(13);
        }
        if (Regex.IsMatch(normalized, "#9"))
        {
            additions.Remove(14);
            additions.Add(15);
        }
        if (Regex.IsMatch(normalized, "#11"))
        {
            additions.Remove(17);
            additions.Add(18);
        }
        if (Regex.IsMatch(normalized, "b13"))
        {
            additions.Remove(21);
            additions.Add(20);
        }

        var result = new List<int> { 0 };
        if (!isSus) result.Add(third);
        result.Add(fifth);
        if (seventh.HasValue) result.Add(seventh.Value);
        result.AddRange(additions);
        return result.Distinct().OrderBy(x => x).ToList();
    }

    private static string Normalize(string suffix)
    {
        char[] chars = suffix.Replace("♯", "#").Replace("♭", "b").Replace("△", "Δ").ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            int idx = "⁰¹²³⁴⁵⁶⁷⁸⁹".IndexOf(chars[i]);
            if (idx >= 0)
            {
                chars[i] = (char)('0' + idx);
            }
        }
        return new string(chars).Replace("(", "").Replace(")", "").Replace(",", "");
    }
}

/// <summary>
/// A chord symbol and all fingerings available for it.
/// </summary>
public sealed class ChordEntry
{
    /// <summary>
    /// Creates a chord library entry.
    /// </summary>
    public ChordEntry(ChordSymbol symbol, IEnumerable<Fingering> fingerings)
    {
        Symbol = symbol;
        Fingerings = fingerings.ToList();
    }

    /// <summary>
    /// The chord symbol.
    /// </summary>
    public ChordSymbol Symbol { get; }

    /// <summary>
    /// Fingerings for the chord symbol.
    /// </summary>
    public List<Fingering> Fingerings { get; }

    /// <summary>
    /// The chord display name.
    /// </summary>
    public string Name => Symbol.Name;
}
