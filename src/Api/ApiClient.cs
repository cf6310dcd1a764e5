using System.Net;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalviren.Connector.Config;

namespace Jalviren.Connector.Api;

/// <summary>
/// Every field is nullable because error bodies may be partial or missing entirely.
/// </summary>
public sealed record ApiErrorBody(
    [property: JsonPropertyName("error_code")] string? ErrorCode,
    [property: JsonPropertyName("category")] string? Category,
    [property: JsonPropertyName("message_for_client")] string? MessageForClient,
    [property: JsonPropertyName("correlation_id")] string? CorrelationId);

public sealed class ApiException(HttpStatusCode status, ApiErrorBody? body) : Exception(
    body?.MessageForClient ?? $"HTTP {(int)status}")
{
    public HttpStatusCode Status { get; } = status;
    public ApiErrorBody? Body { get; } = body;
    /// <summary>
    /// Without a body error code this falls back to the status, so a 503 becomes "HTTP_503".
    /// </summary>
    public string ErrorCode => Body?.ErrorCode ?? "HTTP_" + ((int)Status);
}

public sealed record PairingCodeResponse(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("poll_interval_seconds")] int PollIntervalSeconds);

/// <summary>
/// The device_token here is the value later handed to LocalState.WriteToken.
/// </summary>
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
