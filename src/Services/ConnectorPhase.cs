namespace Jalviren.Connector.Services;

/// <summary>
/// Three phases in declared order; Unpaired is value 0, the default.
/// </summary>
public enum ConnectorPhase
{
    Unpaired,
    Pairing,
    Paired
}
