namespace ChordPlayer.Audio;

/// <summary>Down starts at the low string, up at the high one.</summary>
public enum StrumDirection
{
    Down,
    Up,
}
