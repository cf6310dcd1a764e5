/*
 * Checks StructuredLogger output, with lines collected in a list, an Info level and a fixed clock
 * so each line is repeatable.
 */
using System.Text.Json;
using Jalviren.Connector.Logging;

namespace Jalviren.Connector.Tests;

public sealed class LoggerTests
{
    private readonly List<string> _lines = [];
    private readonly StructuredLogger _log;

    public LoggerTests() =>
        _log = new StructuredLogger(_lines.Add, LogLevel.Info, () => new DateTimeOffset(2026, 12, 1, 8, 0, 0, TimeSpan.Zero));

    [Fact]
    public void Secrets_are_redacted_and_protocol_fields_win()
    {
        // The mixed-case secret key must be redacted, and a caller's "level" value must lose to
        // the logger's own field.
        _log.Info("c-1", "pairing.claimed", Actor.Connector, new Dictionary<string, object?>
        {
            ["Device_Token"] = "abc", ["order_id"] = "o-1", ["level"] = "debug",
        });

        var line = JsonDocument.Parse(Assert.Single(_lines)).RootElement;
        Assert.Equal("[REDACTED]", line.GetProperty("Device_Token").GetString());
        Assert.Equal("o-1", line.GetProperty("order_id").GetString());
        Assert.Equal("info", line.GetProperty("level").GetString());
        Assert.Equal("connector", line.GetProperty("actor").GetString());
        Assert.Equal("c-1", line.GetProperty("correlation_id").GetString());
    }

    [Fact]
    public void Correlation_id_and_event_are_mandatory_even_below_the_level()
    {
        // A blank correlation id or an empty event throws even for Debug, which the Info level
        // would otherwise drop.
        Assert.Throws<ArgumentException>(() => _log.Debug(" ", "x", Actor.System));
        Assert.Throws<ArgumentException>(() => _log.Error("c-1", "", Actor.System));
        _log.Debug("c-1", "quiet", Actor.System);
        // The valid Debug call is below Info, so nothing is written.
        Assert.Empty(_lines);
    }
}
