/*
 * Shared timings and limits for heartbeats, pairing, spooler and queue polling, document links,
 * print timeouts, dispatch attempts, rendering resolution and API retries, plus the default API
 * and realtime addresses. Every value is fixed at compile time or at type load, and none can be
 * changed at runtime.
 */
namespace Jalviren.Connector;

public static class Constants
{
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan PairClaimPoll = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan PairCodeTtl = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan SpoolerPoll = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan QueuePoll = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DocumentUrlTtl = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan PrintTimeout = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan ApiRetryBaseDelay = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan ApiRetryMaxDelay = TimeSpan.FromSeconds(8);

    public const int PairCodeLength = 8;
    public const int MaxDispatchAttempts = 3;
    public const int RenderDpi = 300;
    public const int ApiRetryAttempts = 4;

    public const string DefaultApiBaseUrl = "https://api.jalviren.example";
    public const string DefaultRealtimeUrl = "https://rt.jalviren.example";
}
