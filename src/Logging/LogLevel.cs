namespace Jalviren.Connector.Logging;

/// <summary>
/// Four severity levels whose underlying values rise from Debug (0) to Error (3).
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
