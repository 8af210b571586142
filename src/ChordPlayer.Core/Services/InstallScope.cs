namespace ChordPlayer.Services;

/// <summary>Who an installation is for: everyone on the PC, or only the current user.</summary>
public enum InstallScope
{
    Machine,
    User,
}
