namespace Jalviren.Connector;

/// <summary>
/// Overall connector condition, from off to needing attention.
/// </summary>
public enum ArtState
{
    Off,
    Ready,
    Printing,
    Attention,
    /// <summary>Not set up yet: the lid is dimmed, and a pairing code is waiting to be entered.</summary>
    Setup
}
