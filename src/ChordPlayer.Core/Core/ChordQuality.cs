namespace ChordPlayer.Core;

/// <summary>The families the chord picker groups its shapes under, in the order it shows them.</summary>
public enum ChordQuality
{
    Major,
    Minor,
    Dominant,
    Diminished,
    Augmented,
    Suspended,
    Power,
}
