/*
 * Wraps a fingering with its caption, tool tip, root pitch and handedness for display, fading it
 * and showing a lock icon when Locked.
 */
using System.Windows;
using ChordPlayer.Core;

namespace ChordPlayer.Views;

/// <summary>One fingering shown in a list.</summary>
public sealed class FingeringItem
{
    public Fingering Fingering { get; init; } = Fingering.Empty;
    public string Caption { get; init; } = "";
    public string ToolTip { get; init; } = "";
    public int RootPitch { get; init; }
    public bool LeftHanded { get; init; }
    public bool Locked { get; init; }

    /// <summary>
    /// Opacity for the item: locked items draw at 35%, all others fully opaque.
    /// </summary>
    public double Dim => Locked ? 0.35 : 1;
    public Visibility LockVisibility => Locked ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Example: caption "C major" on a locked item gives "C major: ", then Fingering.Format(), then
    /// ", needs the full version".
    /// </summary>
    public override string ToString() =>
        Caption + ": " + Fingering.Format() + (Locked ? ", needs the full version" : "");
}
