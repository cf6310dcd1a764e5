namespace Jalviren.Connector.Printing;

/// <summary>
/// Three spooler states; Idle is value 0, so an unset field reads Idle.
/// </summary>
public enum SpoolerState
{
    Idle,
    Printing,
    Error
}
