/*
 * Tests ApiClient against an HttpListener on a free loopback port that answers from a script. Each
 * test queues (status, body) answers. A background loop records every request and replies with the
 * next queued answer, or with 500 and an empty body once the queue is empty. The test then reads
 * the recorded requests to check retries, headers and how errors are mapped. Dispose closes the
 * listener, which ends that loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jalviren.Connector.Api;

namespace Jalviren.Connector.Tests;

/// <summary>ApiClient against a small local listener that answers from a script.</summary>
public sealed class ApiClientTests : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Scripted answers, used in order, one per incoming request; once empty, every reply becomes
    /// 500.
    /// </summary>
    private readonly ConcurrentQueue<(int Status, string Body)> _answers = new();
    /// <summary>
    /// Every request the client made, in arrival order, so a test can count attempts and read their
    /// headers.
    /// </summary>
    private readonly ConcurrentQueue<HttpListenerRequest> _requests = new();
    private readonly string _url;

    public ApiClientTests()
    {
        // Port 0 makes the OS pick a free port; the probe is stopped right after reading the port
        // so the HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // The trailing slash is required for an HttpListener prefix, and tests append relative
        // paths such as "files/1" to this URL.
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_url);
        _listener.Start();
        // The loop is not awaited; it runs for the test's lifetime and stops when the listener
        // closes.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw, and returning here
                // ends the task quietly.
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                // The request is recorded before the response is written, so it is already counted
                // when the client sees its answer.
                _requests.Enqueue(context.Request);
                // The 500 fallback is what the fourth-server-error test relies on, since that test
                // scripts no answers at all.
                var (status, body) = _answers.TryDequeue(out var next) ? next : (500, "");
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    [Fact]
    public async Task Retries_server_errors_with_the_same_idempotency_key()
    {
        // Two retryable answers (503, then 429) come before the success, so a client that retries
        // must send exactly three requests.
        _answers.Enqueue((503, ""));
        _answers.Enqueue((429, ""));
        _answers.Enqueue((200, """{"order_id":"o-1","short_id":"A-1","dispatch_id":"d-1","attempt":1,"documents":[]}"""));
        using var api = new ApiClient(_url);
        var key = Guid.NewGuid();

        var dispatch = await api.ClaimAsync("t-1", "o-1", "idle", "Auto", key, default);

        Assert.Equal("d-1", dispatch.DispatchId);
        var requests = _requests.ToArray();
        Assert.Equal(3, requests.Length);
        Assert.All(requests, r => Assert.Equal(key.ToString(), r.Headers["idempotency-key"]));
        Assert.All(requests, r => Assert.Equal("Bearer t-1", r.Headers["Authorization"]));
        Assert.Equal(3, requests.Select(r => r.Headers["x-correlation-id"]).Distinct().Count());
    }

    [Fact]
    public async Task Gives_the_fourth_server_error_to_the_caller()
    {
        using var api = new ApiClient(_url);

        // With nothing scripted, every reply is 500; four requests means one call plus three
        // retries before the error reaches the caller.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.HeartbeatAsync("t-1", "idle", "Front", default));

        Assert.Equal(HttpStatusCode.InternalServerError, error.Status);
        // With an empty body, the error code falls back to HTTP_ followed by the status number.
        Assert.Equal("HTTP_500", error.ErrorCode);
        Assert.Equal(4, _requests.Count);
    }

    [Fact]
    public async Task A_refusal_is_not_retried_and_carries_its_error_body()
    {
        // A 409 with a JSON error body: the code, message and correlation id are expected to come
        // from that body.
        _answers.Enqueue((409, """{"error_code":"NOT_QUEUE_HEAD","category":"conflict","message_for_client":"Another order prints first.","correlation_id":"c-9"}"""));
        // An HTML body cannot be read as an error, so Body stays null and the code falls back to
        // HTTP_401.
        _answers.Enqueue((401, "<html>no</html>"));
        using var api = new ApiClient(_url);

        var refused = await Assert.ThrowsAsync<ApiException>(() => api.ClaimAsync("t-1", "o-2", "idle", "Auto", Guid.NewGuid(), default));
        var unreadable = await Assert.ThrowsAsync<ApiException>(() => api.HeartbeatAsync("t-1", "idle", null, default));

        Assert.Equal(("NOT_QUEUE_HEAD", "Another order prints first.", "c-9"), (refused.ErrorCode, refused.Message, refused.Body!.CorrelationId));
        Assert.Equal((HttpStatusCode.Unauthorized, "HTTP_401", null), (unreadable.Status, unreadable.ErrorCode, unreadable.Body));
        // Two requests for two calls shows that neither refusal was retried.
        Assert.Equal(2, _requests.Count);
    }

    [Fact]
    public async Task Downloads_are_not_retried()
    {
        _answers.Enqueue((403, ""));
        _answers.Enqueue((200, "%PDF"));
        using var api = new ApiClient(_url);

        var error = await Assert.ThrowsAsync<ApiException>(() => api.DownloadAsync(_url + "files/1", default));

        Assert.Equal(HttpStatusCode.Forbidden, error.Status);
        Assert.Equal("%PDF"u8.ToArray(), await api.DownloadAsync(_url + "files/1", default));
    }
}
