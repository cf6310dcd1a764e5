namespace Jalviren.Connector;

/// <summary>
/// Overall connector condition, from off to needing attention.
/// </summary>
public enum ArtState
{
    Off,
    Ready,
    Printing,
    Attention
}
