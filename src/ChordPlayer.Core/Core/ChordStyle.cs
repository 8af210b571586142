namespace ChordPlayer.Core;

/// <summary>How note names are written: letters (C, D, E…) or solfège (Do, Re, Mi…).</summary>
public enum ChordStyle
{
    English,
    Latin,
}
