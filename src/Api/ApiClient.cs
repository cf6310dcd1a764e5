/*
 * Wraps one HttpClient around the connector's REST endpoints: pairing, heartbeat, identity lookup,
 * queue polling, claiming orders and reporting dispatch outcomes. Each endpoint method hands a
 * path, an optional JSON body, an optional bearer token and sometimes an idempotency key to
 * SendAsync, which retries SendOnceAsync on server errors, 429, network failures and timeouts.
 * SendOnceAsync builds a fresh request per attempt and turns any non-success reply into
 * ApiException carrying whatever error body parses. DownloadAsync skips retries and JSON and
 * returns raw bytes under its own time cap. The records map the server's snake_case JSON fields.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalviren.Connector.Config;

namespace Jalviren.Connector.Api;

public sealed record ApiErrorBody(
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("category")] string? Category,
    [property: JsonPropertyName("message_for_client")] string? MessageForClient,
    [property: JsonPropertyName("correlation_id")] string? CorrelationId);

/// <summary>
/// The message prefers the server's client-facing text and otherwise falls back to the status, for
/// example "HTTP 503" when no error body parsed.
/// </summary>
public sealed class ApiException(HttpStatusCode status, ApiErrorBody? body) : Exception(
    body?.MessageForClient ?? $"HTTP {(int)status}")
{
    public HttpStatusCode Status { get; } = status;
    public ApiErrorBody? Body { get; } = body;
    /// <summary>
    /// Falls back to the numeric status when the body is missing or has no code, so a bare 404
    /// yields "HTTP_404".
    /// </summary>
    public string ErrorCode => Body?.ErrorCode ?? "HTTP_" + ((int)Status);
}

public sealed record PairingCodeResponse(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("poll_interval_seconds")] int PollIntervalSeconds);

public sealed record ClaimResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("shop_id")] string ShopId,
    [property: JsonPropertyName("device_token")] string DeviceToken);

public sealed record HeartbeatResponse(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("shop_id")] string ShopId);

public sealed record MeShop(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mode")] string Mode);

public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively and camel-case outgoing names; the
    /// anonymous request bodies already use lowercase snake_case member names, so those names reach
    /// the wire unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public ApiClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        // ToString(3) gives a three-part version such as "1.2.3"; an assembly without a version
        // reports "0".
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Jalviren.Connector/" + (typeof(ApiClient).Assembly.GetName().Version?.ToString(3) ?? "0"));
    }

    public Task<PairingCodeResponse> RequestPairingCodeAsync(Guid installId, string deviceLabel, CancellationToken ct)
        => SendAsync<PairingCodeResponse>(HttpMethod.Post, "api/connector/pairing/request", new { install_id = installId, device_label = deviceLabel }, null, ct);

    public Task<ClaimResponse> ClaimTokenAsync(Guid installId, string code, CancellationToken ct)
        => SendAsync<ClaimResponse>(HttpMethod.Post, "api/connector/pairing/claim", new { install_id = installId, code }, null, ct);

    public Task<HeartbeatResponse> HeartbeatAsync(string token, string spoolerState, string? printerName, CancellationToken ct)
        => SendAsync<HeartbeatResponse>(HttpMethod.Post, "api/connector/heartbeat", new { spool_state = spoolerState, printer_name = printerName }, token, ct);

    public Task<MeResponse> MeAsync(string token, CancellationToken ct)
        => SendAsync<MeResponse>(HttpMethod.Get, "api/connector/me", null, token, ct);

    public Task<QueueResponse> GetQueueAsync(string token, CancellationToken ct)
        => SendAsync<QueueResponse>(HttpMethod.Get, "api/connector/queue", null, token, ct);

    /// <summary>
    /// The caller supplies the idempotency key, and SendAsync reuses that same key on every retry,
    /// so repeated attempts carry one key for the server to match.
    /// </summary>
    public Task<Dispatch> ClaimAsync(string token, string orderId, string spoolerState, string? mode, Guid idempotencyKey, CancellationToken ct)
        => SendAsync<Dispatch>(HttpMethod.Post, $"api/connector/orders/{orderId}/claim", new { spool_state = spoolerState, mode }, token, ct, idempotencyKey);

    public Task<Dispatch> ReissueDocumentUrlsAsync(string token, string orderId, string dispatchId, CancellationToken ct)
        => SendAsync<Dispatch>(HttpMethod.Post, $"api/connector/orders/{orderId}/document-url", new { dispatch_id = dispatchId }, token, ct);

    public Task<AcceptedResponse> DispatchedAsync(string token, string orderId, string dispatchId, string spoolerJobId, CancellationToken ct)
        => SendAsync<AcceptedResponse>(HttpMethod.Post, $"api/connector/orders/{orderId}/dispatched", new { dispatch_id = dispatchId, spooler_job_id = spoolerJobId }, token, ct);

    public Task<DispatchErrorResult> DispatchErrorAsync(string token, string orderId, string dispatchId, string reason, Guid idempotencyKey, CancellationToken ct)
        => SendAsync<DispatchErrorResult>(HttpMethod.Post, $"api/connector/orders/{orderId}/dispatch-error", new { dispatch_id = dispatchId, reason }, token, ct, idempotencyKey);

    public Task<StateResponse> CompletedAsync(string token, string orderId, string dispatchId, Guid idempotencyKey, CancellationToken ct)
        => SendAsync<StateResponse>(HttpMethod.Post, $"api/connector/orders/{orderId}/completed", new { dispatch_id = dispatchId }, token, ct, idempotencyKey);

    public async Task<byte[]> DownloadAsync(string url, CancellationToken ct)
    {
        // The linked source keeps honouring the caller's cancellation and also caps the whole
        // download, headers and body, at six minutes.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromMinutes(6));

        // An absolute url overrides the client's BaseAddress; a relative one resolves against it.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead returns once the headers arrive, so the status is checked before any
        // of the body is read.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // No error body is parsed and no retry is made here, so ErrorCode comes out as the
            // "HTTP_" form.
            throw new ApiException(response.StatusCode, null);
        }

        return await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        string? token,
        CancellationToken ct,
        Guid? idempotencyKey = null)
    {
        // attempt counts the first try too, so at most ApiRetryAttempts calls are made. For
        // example, with a one-second base and a four-second cap the waits run 1, 2, 4, 4 seconds.
        var delay = Constants.ApiRetryBaseDelay;
        var attempt = 0;
        while (true)
        {
            attempt++;
            try
            {
                // Once a catch filter is false, either on the last attempt or for a 4xx other than
                // 429, the exception escapes to the caller unchanged.
                return await SendOnceAsync<T>(method, path, body, token, idempotencyKey, ct).ConfigureAwait(false);
            }
            catch (ApiException ex) when (attempt < Constants.ApiRetryAttempts && ((int)ex.Status >= 500 || ex.Status == HttpStatusCode.TooManyRequests))
            {
                // Passing ct lets a caller's cancellation end the wait; it then throws instead of
                // retrying.
                await Task.Delay(delay, ct).ConfigureAwait(false);
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, Constants.ApiRetryMaxDelay.Ticks));
            }
            catch (HttpRequestException) when (attempt < Constants.ApiRetryAttempts)
            {
                // Covers failures with no HTTP status, such as refused connections or DNS errors.
                await Task.Delay(delay, ct).ConfigureAwait(false);
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, Constants.ApiRetryMaxDelay.Ticks));
            }
            catch (TaskCanceledException) when (attempt < Constants.ApiRetryAttempts && !ct.IsCancellationRequested)
            {
                // A timeout, not a cancel by the caller.
                await Task.Delay(delay, ct).ConfigureAwait(false);
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, Constants.ApiRetryMaxDelay.Ticks));
            }
        }
    }

    private async Task<T> SendOnceAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        string? token,
        Guid? idempotencyKey,
        CancellationToken ct)
    {
        // An HttpRequestMessage cannot be sent twice, so SendAsync calls this method once per
        // attempt and a new request is built each time.
        using var request = new HttpRequestMessage(method, path);
        // A new correlation id is generated on every attempt, so the retries of one logical call
        // each carry a different id.
        request.Headers.TryAddWithoutValidation("x-correlation-id", Guid.NewGuid().ToString());
        if (idempotencyKey is { } key)
        {
            request.Headers.TryAddWithoutValidation("idempotency-key", key.ToString());
        }

        if (token is not null)
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            // The body is serialized with the same Web options that are used for reading
            // responses.
            request.Content = JsonContent.Create(body, options: Json);
        }

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            var value = await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
            // A success reply whose JSON is literally null becomes an ApiException with a 2xx
            // status, which SendAsync's filters never retry.
            return value ?? throw new ApiException(response.StatusCode, null);
        }

        ApiErrorBody? error = null;
        try
        {
            // An empty or non-JSON error body throws JsonException, which is caught below; any
            // other exception propagates.
            error = await response.Content.ReadFromJsonAsync<ApiErrorBody>(Json, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // The error body does not parse; the status code carries what is known.
        }

        throw new ApiException(response.StatusCode, error);
    }

    /// <summary>
    /// Disposing the client also disposes the shared HttpClient, so no request may be made
    /// afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>
/// The trailing optional fields default to null when the server omits them; the first five fields
/// are declared non-nullable.
/// </summary>
public sealed record Dispatch(
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("short_id")] string ShortId,
    [property: JsonPropertyName("dispatch_id")] string DispatchId,
    [property: JsonPropertyName("attempt")] int Attempt,
    [property: JsonPropertyName("documents")] IReadOnlyList<DispatchDocument> Documents,
    [property: JsonPropertyName("payment_method")] string? PaymentMethod = null,
    [property: JsonPropertyName("payment_verification")] string? PaymentVerification = null,
    [property: JsonPropertyName("approval_state")] string? ApprovalState = null,
    [property: JsonPropertyName("manual_print_authorized_by")] string? ManualPrintAuthorizedBy = null,
    [property: JsonPropertyName("dispatch_mode")] string? DispatchMode = null);

/// <summary>
/// Retry and Attempts come back from the dispatch-error call, and Dispatch is nullable for replies
/// that carry no dispatch.
/// </summary>
public sealed record DispatchErrorResult(
    [property: JsonPropertyName("retry")] bool Retry,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("dispatch")] Dispatch? Dispatch);

public sealed record StateResponse([property: JsonPropertyName("state")] string State);

public sealed record AcceptedResponse([property: JsonPropertyName("accepted")] bool Accepted);
