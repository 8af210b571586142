/*
 * Checks chord shapes in both directions. Fingerings that VoicingFinder suggests for a parsed
 * chord must put the bass lowest, hold every non-optional tone and nothing outside the chord.
 * ChordIdentifier names a typed fingering, adding a slash bass when the lowest note is not the
 * root. Fingering.TryParse reads spaced, compact and comma-separated frets, and SuggestFingers
 * lays a barre.
 */
using ChordPlayer.Core;

namespace ChordPlayer.Tests;

public class ChordShapeTests
{
    [Theory]
    [InlineData("Am7")]
    [InlineData("D/F#")]
    public void Suggested_fingerings_have_the_bass_lowest_and_every_required_tone(string name)
    {
        var chord = ChordSymbol.Parse(name)!;
        // Required pitch classes are the chord's intervals minus its optional ones, added to the
        // root and wrapped into 0 to 11, so for Am7 the root 9 plus interval 10 gives 19 % 12 = 7.
        var required = chord.Intervals.Except(chord.OptionalIntervals).Select(i => (chord.RootPitch + i) % 12);

        var found = VoicingFinder.Find(chord);

        Assert.NotEmpty(found);
        foreach (var f in found)
        {
            // A slash chord's bass pitch takes the place of the root, so each D/F# shape must have
            // F# as its lowest sounding pitch class.
            Assert.Equal(chord.BassPitch ?? chord.RootPitch, f.LowestNote % 12);
            Assert.Subset(f.PitchClasses, required.ToHashSet());
            // Together the two subset checks bound each shape: at least the required tones, at
            // most the chord's own pitch classes.
            Assert.Subset(chord.PitchClasses.ToHashSet(), f.PitchClasses);
        }
    }

    [Fact]
    public void An_edited_shape_is_named_with_its_slash_bass()
    {
        Assert.Equal("C", ChordIdentifier.Identify(Fingering.Parse("x32010")!, sharps: false)[0].Name);
        Assert.Equal("C/E", ChordIdentifier.Identify(Fingering.Parse("032010")!, sharps: false)[0].Name);
        // A single open string gives one pitch class, and the test expects that to be named as no
        // chord at all.
        Assert.Empty(ChordIdentifier.Identify(Fingering.Parse("x x x x x 0")!, sharps: false));
    }

    [Fact]
    public void TryParse_reads_both_written_forms_and_refuses_others()
    {
        Assert.True(Fingering.TryParse("x 3 2 0 1 0", out var spaced));
        Assert.Equal([-1, 3, 2, 0, 1, 0], spaced);
        Assert.True(Fingering.TryParse("x7998x", out var compact));
        Assert.Equal([-1, 7, 9, 9, 8, -1], compact);
        Assert.True(Fingering.TryParse("10,12,12,11,10,10", out var commas));
        Assert.Equal(12, commas[1]);
        // Five frets are refused, as is any character that is neither a digit nor x.
        Assert.False(Fingering.TryParse("x 3 2 0 1", out _));
        Assert.False(Fingering.TryParse("x32z10", out _));
    }

    [Fact]
    public void SuggestFingers_lays_a_barre_over_the_lowest_fret()
    {
        var (fingers, barre, flexible) = Fingering.Parse("1 3 3 2 1 1")!.SuggestFingers();

        // The outer strings both sit on fret 1, so finger 1 bars strings 0 to 5 there, and fingers
        // 3, 4 and 2 go on the higher frets in string order.
        Assert.Equal(new Barre(1, 0, 5, 1), barre);
        Assert.Equal([1, 3, 4, 2, 1, 1], fingers);
        Assert.False(flexible);
        Assert.Equal("Barre, fret 1", Fingering.Parse("133211")!.Describe());
        Assert.Null(Fingering.Parse("x32010")!.SuggestFingers().Barre);
    }
}
