namespace ChordPlayer.Models;

/// <summary>What the dots on the fretboard are labelled with.</summary>
public enum DotLabels
{
    None,
    Fingers,
    Notes,
    Intervals,
}
