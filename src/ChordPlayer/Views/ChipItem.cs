/*
 * Holds the display data for one selectable chip, fixed after initialization, with a lock icon
 * shown only when Locked and a one-line text form from ToString.
 */
using System.Windows;

namespace ChordPlayer.Views;

/// <summary>One selectable chip in a list.</summary>
public sealed class ChipItem
{
    public string Label { get; init; } = "";
    public string? Detail { get; init; }
    public string? ToolTip { get; init; }
    public bool Locked { get; init; }
    public object? Value { get; init; }
    public FontWeight Weight { get; init; } = FontWeights.Normal;

    public Visibility LockVisibility => Locked ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Example: Label "Jazz", locked, Detail "7 chords" gives "Jazz, needs the full version, 7
    /// chords"; a null or empty Detail adds nothing.
    /// </summary>
    public override string ToString() =>
        Label + (Locked ? ", needs the full version" : "") + (Detail is { Length: > 0 } ? ", " + Detail : "");
}
