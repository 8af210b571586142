/*
 * Checks ChordSymbol parsing. Typed names in flat, sharp, Unicode and alternate spellings map to
 * one canonical ASCII Name, a Unicode Display, spelled notes and an interval formula. A suffix
 * outside the known list is built up from its interval parts. Text that is no chord yields null,
 * and NoteFor spells single pitches.
 */
using ChordPlayer.Core;

namespace ChordPlayer.Tests;

public class ChordSymbolTests
{
    [Theory]
    [InlineData("B♭maj7", "BbM7", "B♭maj7", "B♭ D F A", "1 3 5 7")]
    [InlineData("F♯m7♭5", "F#m7b5", "F♯m7♭5", "F♯ A C E", "1 ♭3 ♭5 ♭7")]
    [InlineData("Em/G", "Em/G", "Em/G", "E G B", "1 ♭3 5")]
    [InlineData("C6/9", "C6/9", "C6/9", "C E G A D", "1 3 5 6 9")]
    [InlineData("Cdim7", "Co7", "C°7", "C E♭ G♭ B♭♭", "1 ♭3 ♭5 ♭♭7")]
    public void Typed_name_reads_as_its_listed_chord(string typed, string name, string display, string notes, string formula)
    {
        var chord = ChordSymbol.Parse(typed)!;

        Assert.NotNull(chord.Type);
        Assert.Equal(name, chord.Name);
        Assert.Equal(display, chord.Display);
        Assert.Equal(notes, string.Join(" ", chord.Notes().Select(ChordSymbol.Pretty)));
        Assert.Equal(formula, string.Join(" ", chord.Formula()));
        // Parsing the canonical Name must give back an equal chord, so Name round-trips.
        Assert.Equal(chord, ChordSymbol.Parse(chord.Name));
    }

    [Fact]
    public void Usual_spellings_find_the_canonical_shape()
    {
        foreach (var (typed, suffix) in new[] { ("Cmin", "m"), ("Cø", "m7b5"), ("CΔ", "M7"), ("CMaj7", "M7"), ("Cm(maj7)", "m(M7)") })
            Assert.Equal(suffix, ChordSymbol.Parse(typed)!.Suffix);
    }

    [Fact]
    public void Suffix_the_list_lacks_is_read_by_its_formula()
    {
        var chord = ChordSymbol.Parse("C7b9#11/G")!;

        Assert.Null(chord.Type);
        Assert.Equal("C7♭9♯11/G", chord.Display);
        // Extensions above the octave keep their compound value: ♭9 is 12 + 1 = 13 and ♯11 is 12 +
        // 6 = 18, rather than wrapping to 1 and 6.
        Assert.Equal([0, 4, 7, 10, 13, 18], chord.Intervals);
        // The bass after the slash, G, is pitch class 7.
        Assert.Equal(7, chord.BassPitch);
        Assert.Equal("C E G B♭ D♭ F♯", string.Join(" ", chord.Notes().Select(ChordSymbol.Pretty)));
        Assert.Equal([0, 4, 7, 9, 14, 18], ChordSymbol.Parse("C6/9#11")!.Intervals);
    }

    [Theory]
    [InlineData("Cxyz")]
    [InlineData("H7")]
    [InlineData(null)]
    public void Text_that_is_not_a_chord_gives_null(string? text) => Assert.Null(ChordSymbol.Parse(text));

    [Fact]
    public void NoteFor_spells_a_natural_else_one_accidental()
    {
        Assert.Equal("E", ChordSymbol.NoteFor(4, sharps: false).English);
        // Pitch -2 is accepted and spelled as B flat, the same pitch class as 10, while 18 wraps
        // to 6 and is spelled F# when sharps are asked for.
        Assert.Equal("Bb", ChordSymbol.NoteFor(-2, sharps: false).English);
        Assert.Equal("F#", ChordSymbol.NoteFor(18, sharps: true).English);
    }
}
