/*
 * Wraps a Socket.IO WebSocket connection authenticated with a device token. It turns three server
 * events and connect/disconnect transitions into plain C# events, deserializing payloads into the
 * records declared here. The handlers use null-conditional invokes, so anything raised before a
 * subscriber attaches is dropped; subscribe before calling ConnectAsync. HeartbeatAsync emits a
 * heartbeat and waits for the server's acknowledgement callback. Disposal disconnects, then
 * releases the socket.
 */
using System.Text.Json.Serialization;
using SocketIOClient;

namespace Jalviren.Connector.Realtime;

public sealed record HeartbeatAck([property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("error_code")] string? ErrorCode);

public sealed record DispatchCancel([property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("dispatch_id")] string DispatchId);

public sealed record ModeChanged([property: JsonPropertyName("mode")] string Mode);

public sealed class ShopChannel : IAsyncDisposable
{
    private readonly SocketIO _socket;

    public ShopChannel(string realtimeUrl, string deviceToken)
    {
        // Reconnect delays start at 1 second and are capped at 30 seconds, and each connection
        // attempt times out after 10 seconds.
        _socket = new SocketIO(realtimeUrl, new SocketIOOptions
        {
            Auth = new { token = deviceToken },
            Transport = SocketIOClient.Transport.TransportProtocol.WebSocket,
            Reconnection = true,
            ReconnectionDelay = 1000,
            ReconnectionDelayMax = 30000,
            ConnectionTimeout = TimeSpan.FromSeconds(10),
        });

        _socket.On("queue.changed", _ => QueueChanged?.Invoke());
        _socket.On("dispatch.cancel", r => DispatchCancelled?.Invoke(r.GetValue<DispatchCancel>()));
        // The event named ModeChanged hides the record type inside this class, so the type is
        // qualified; subscribers receive only the mode string.
        _socket.On("mode.changed", r => ModeChanged?.Invoke(r.GetValue<Realtime.ModeChanged>().Mode));
        _socket.OnConnected += (_, _) => ConnectionChanged?.Invoke(true);
        _socket.OnDisconnected += (_, _) => ConnectionChanged?.Invoke(false);
    }

    public event Action? QueueChanged;
    public event Action<DispatchCancel>? DispatchCancelled;
    public event Action<string>? ModeChanged;
    public event Action<bool>? ConnectionChanged;

    public bool Connected => _socket.Connected;

    public Task ConnectAsync() => _socket.ConnectAsync();

    // Correlated heartbeat: emit only while connected, then wait at most 5s for
    // the reply. null = timed out / not connected.
    public async Task<HeartbeatAck?> HeartbeatAsync(string spoolerState, string printerName, CancellationToken ct)
    {
        if (!_socket.Connected) return null;
        // Continuations run asynchronously, so the caller's code after the await does not run
        // inline inside the socket library's reply callback.
        var tcs = new TaskCompletionSource<HeartbeatAck?>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _socket.EmitAsync("heartbeat", r => tcs.TrySetResult(r.GetValue<HeartbeatAck>()), new { spooler_state = spoolerState, printer_name = printerName }).ConfigureAwait(false);
        // The 5-second clock starts only after the emit call has returned.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(5)); // wall-clock deadline
        // Whichever of the reply or the deadline completes first wins, and the later TrySetResult
        // is ignored; cancelling ct also yields null rather than throwing.
        using var reg = timeout.Token.Register(() => tcs.TrySetResult(null));
        return await tcs.Task.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        try { await _socket.DisconnectAsync().ConfigureAwait(false); } catch (Exception) { /* shutting down: peer already gone */ }
        _socket.Dispose();
    }
}
