using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalviren.Connector.Logging;

/// <summary>
/// JSON-lines logger: every line is machine-readable and carries the correlation id, with secrets filtered at
/// the field-set level rather than by caller discipline.
/// </summary>
public sealed class StructuredLogger
{
    /// <summary>Keys whose values must never appear in a log line. Matched case-insensitively, exact key only.</summary>
    private static readonly HashSet<string> RedactedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "authorization", "token", "device_token", "refresh_token", "access_token",
        "otp", "password", "secret", "signature", "pickup_code"
    };

    /// <summary>
    /// Null values are left out of the line, so a redacted key that holds null is dropped
    /// altogether.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private readonly Action<string> _sink;
    private readonly LogLevel _minLevel;
    private readonly Func<DateTimeOffset> _now;

    public StructuredLogger(Action<string> sink, LogLevel minLevel, Func<DateTimeOffset> now)
    {
        _sink = sink;
        _minLevel = minLevel;
        _now = now;
    }

    public void Debug(string correlationId, string @event, Actor actor, IReadOnlyDictionary<string, object?>? fields = null) =>
        Emit(LogLevel.Debug, correlationId, @event, actor, fields);

    public void Info(string correlationId, string @event, Actor actor, IReadOnlyDictionary<string, object?>? fields = null) =>
        Emit(LogLevel.Info, correlationId, @event, actor, fields);

    public void Warn(string correlationId, string @event, Actor actor, IReadOnlyDictionary<string, object?>? fields = null) =>
        Emit(LogLevel.Warn, correlationId, @event, actor, fields);

    public void Error(string correlationId, string @event, Actor actor, IReadOnlyDictionary<string, object?>? fields = null) =>
        Emit(LogLevel.Error, correlationId, @event, actor, fields);

    /// <summary>Shared logger writing to a date-stamped file.</summary>
    public static StructuredLogger Default { get; } = new(sink: FileSink.Write, minLevel: LogLevel.Info, now: () => DateTimeOffset.UtcNow);

    private void Emit(LogLevel level, string correlationId, string @event, Actor actor, IReadOnlyDictionary<string, object?>? fields)
    {
        // The id and event are checked before the level filter, so a missing one throws even when
        // the line would not be written.
        if (string.IsNullOrWhiteSpace(correlationId))
            throw new ArgumentException("correlation_id is mandatory", nameof(correlationId));
        if (string.IsNullOrWhiteSpace(@event))
            throw new ArgumentException("event is mandatory", nameof(@event));
        if (level < _minLevel)
            return;

        var line = new Dictionary<string, object?>
        {
            ["timestamp"] = _now().ToString("O"),
            ["level"] = level.ToString().ToLowerInvariant(),
            ["service"] = "connector",
            ["correlation_id"] = correlationId,
            ["event"] = @event,
            ["actor"] = actor.ToString().ToLowerInvariant()
        };

        if (fields is not null)
        {
            foreach (var (key, value) in fields)
            {
                // Built-in keys like timestamp and level cannot be overwritten by fields of the
                // same name.
                if (line.ContainsKey(key)) continue; // protocol fields win over caller-supplied extras
                // Only the exact top-level key is checked; secrets nested inside a value are
                // written as they are.
                line[key] = RedactedKeys.Contains(key) ? "[REDACTED]" : value;
            }
        }

        _sink(JsonSerializer.Serialize(line, JsonOptions));
    }

    private static class FileSink
    {
        private static readonly object Gate = new();
        private static readonly string Directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalviren", "logs");

        /// <summary>
        /// The file is opened per line rather than held open, so that more than one process can write to it.
        /// </summary>
        public static void Write(string line)
        {
            // The lock only serialises threads in this process; other processes rely on opening
            // the file per line.
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                // The file name uses the UTC date, so a new file starts at UTC midnight. It is shared
                // for writing too, so another process appending at the same moment is no sharing
                // violation.
                using var file = new FileStream(Path.Combine(Directory, $"connector-{DateTime.UtcNow:yyyyMMdd}.log"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                file.Write(System.Text.Encoding.UTF8.GetBytes(line + Environment.NewLine));
            }
        }
    }
}
