using System.Net;
using System.Net.Http;
using System.Threading.Channels;
using Jalviren.Connector.Api;
using Jalviren.Connector.Config;
using Jalviren.Connector.Logging;
using Jalviren.Connector.Printing;
using Jalviren.Connector.Realtime;

namespace Jalviren.Connector.Services;

/// <summary>
/// The loop the windows drive: pairs this PC with the shop, then keeps it online (heartbeat and
/// push channel), watches the chosen printers and feeds the dispatch engine, until disposed.
/// Status is rebuilt on every change and StatusChanged raised from whatever thread made it.
/// </summary>
public sealed class ConnectorService : IDisposable
{
    private readonly LocalState _state;
    private readonly StructuredLogger _log;
    private readonly ApiClient _api;
    private readonly DispatchEngine _engine;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private string? _token;
    private CancellationTokenSource? _session;
    private ChannelWriter<string?>? _work;
    private Task? _run;

    public ConnectorService(LocalState state, StructuredLogger log)
    {
        _state = state;
        _log = log;
        _api = new ApiClient(state.ApiBaseUrl);
        // With no token the engine's calls fail as the backend would answer them: unauthorised.
        _engine = new DispatchEngine(_api, log,
            () => _token ?? throw new ApiException(HttpStatusCode.Unauthorized, null),
            colour => colour ? _state.ColourPrinterName ?? _state.PrinterName : _state.PrinterName);
        _engine.QueueUpdated += queue => Update(s => s with { Queue = queue });
        _engine.ActiveChanged += active => Update(s => s with { Active = active });
        _engine.Problem += problem => Update(s => s with { LastError = problem });
        _engine.Notice += notice => Update(s => s with { Notice = notice });
        Status = new ConnectorStatus(ConnectorPhase.Unpaired, null, null, state.ShopName, null,
            state.PrinterName, state.ColourPrinterName, null, null, SpoolerState.Idle, false, false, null,
            [], null, null, null);
    }

    public ConnectorStatus Status { get; private set; }

    public event EventHandler<ConnectorStatus>? StatusChanged;

    public void Start() => _run ??= Task.Run(() => RunAsync(_stop.Token));

    public void SetPrinter(string printerName)
    {
        _state.SetPrinter(printerName);
        Update(s => s with { PrinterName = printerName });
    }

    /// <summary>Null means colour prints on the black-and-white printer.</summary>
    public void SetColourPrinter(string? printerName)
    {
        _state.SetColourPrinter(printerName);
        Update(s => s with { ColourPrinterName = printerName, ColourPrinterProblem = null });
    }

    /// <summary>The clerk's press: runs on the worker after whatever is in hand.</summary>
    public void PrintOrder(string orderId)
    {
        lock (_gate) _work?.TryWrite(orderId);
    }

    public void Unlink() => EndSession("device.unlinked");

    private async Task RunAsync(CancellationToken stop)
    {
        var spooler = WatchSpoolerAsync(stop);
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var token = _state.ReadToken();
                if (_state.LastTokenNotice is { } notice)
                    _log.Warn(Guid.NewGuid().ToString(), notice, Actor.Connector);
                await RunPairedAsync(token ?? await PairAsync(stop).ConfigureAwait(false), stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception e)
            {
                // Settings or token files that can't be written: say so and try again.
                _log.Error(Guid.NewGuid().ToString(), "service.failed", Actor.Connector, DispatchEngine.F(("error", e.Message)));
                Update(s => s with { LastError = e.Message });
                await Delay(Constants.PairClaimPoll, stop).ConfigureAwait(false);
            }
        }
        await spooler.ConfigureAwait(false);
    }

    /// <summary>Shows a code until the shop enters it; an expired code is replaced by a new one.</summary>
    private async Task<string> PairAsync(CancellationToken stop)
    {
        Update(s => s with { Phase = ConnectorPhase.Pairing });
        while (true)
        {
            PairingCodeResponse code;
            try
            {
                code = await _api.RequestPairingCodeAsync(_state.InstallId, Environment.MachineName, stop).ConfigureAwait(false);
            }
            catch (Exception e) when (Passing(e, stop))
            {
                Update(s => s with { PairingCode = null, PairingExpiresAt = null, LastError = e.Message });
                await Task.Delay(Constants.PairClaimPoll, stop).ConfigureAwait(false);
                continue;
            }
            Update(s => s with { PairingCode = code.Code, PairingExpiresAt = code.ExpiresAt, LastError = null });
            _log.Info(Guid.NewGuid().ToString(), "pairing.code_issued", Actor.Connector, DispatchEngine.F(("expires_at", code.ExpiresAt)));
            while (DateTimeOffset.UtcNow < code.ExpiresAt)
            {
                await Task.Delay(Constants.PairClaimPoll, stop).ConfigureAwait(false);
                try
                {
                    var claim = await _api.ClaimTokenAsync(_state.InstallId, code.Code, stop).ConfigureAwait(false);
                    _state.WriteToken(claim.DeviceToken);
                    _log.Info(Guid.NewGuid().ToString(), "pairing.claimed", Actor.Connector,
                        DispatchEngine.F(("device_id", claim.DeviceId), ("shop_id", claim.ShopId)));
                    return claim.DeviceToken;
                }
                // Until the shop enters the code, the claim is refused; keep asking until it expires.
                catch (Exception e) when (Passing(e, stop)) { }
            }
        }
    }

    private async Task RunPairedAsync(string token, CancellationToken stop)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var work = Channel.CreateUnbounded<string?>();
        await using var channel = new ShopChannel(_state.RealtimeUrl, token);
        lock (_gate) { _token = token; _session = session; _work = work.Writer; }
        Update(s => s with { Phase = ConnectorPhase.Paired, PairingCode = null, PairingExpiresAt = null, LastError = null });
        // A null on the worker is a sync; an order id is the clerk's print.
        channel.ConnectionChanged += connected => Update(s => s with { PushConnected = connected });
        channel.QueueChanged += () => work.Writer.TryWrite(null);
        channel.ModeChanged += mode =>
        {
            Update(s => s with { Mode = mode });
            work.Writer.TryWrite(null);
        };
        channel.DispatchCancelled += cancel => _engine.OnDispatchCancel(cancel.OrderId, cancel.DispatchId);
        try
        {
            await LearnShopAsync(token, session.Token).ConfigureAwait(false);
            _ = ConnectAsync(channel);
            await Task.WhenAll(
                HeartbeatAsync(channel, token, session.Token),
                PollQueueAsync(work.Writer, session.Token),
                WorkAsync(work.Reader, session.Token)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested) { }
        finally
        {
            lock (_gate) { _token = null; _session = null; _work = null; }
            Update(s => s with { Online = false, PushConnected = false, Queue = [], Active = null });
        }
    }

    private async Task LearnShopAsync(string token, CancellationToken ct)
    {
        try
        {
            var me = await _api.MeAsync(token, ct).ConfigureAwait(false);
            _state.SetShopName(me.Shop.Name);
            Update(s => s with { ShopName = me.Shop.Name, Mode = me.Shop.Mode });
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized)
        {
            EndSession("device.revoked");
            ct.ThrowIfCancellationRequested();
        }
        catch (Exception e) when (Passing(e, ct))
        {
            // The saved name stands in, and the heartbeat brings the mode.
            _log.Warn(Guid.NewGuid().ToString(), "shop.unknown", Actor.Connector, DispatchEngine.F(("error", e.Message)));
        }
    }

    private async Task ConnectAsync(ShopChannel channel)
    {
        try { await channel.ConnectAsync().ConfigureAwait(false); }
        catch (Exception e)
        {
            // The heartbeat goes over HTTP until the channel is up.
            _log.Warn(Guid.NewGuid().ToString(), "push.connect_failed", Actor.Connector, DispatchEngine.F(("error", e.Message)));
        }
    }

    private async Task HeartbeatAsync(ShopChannel channel, string token, CancellationToken ct)
    {
        while (true)
        {
            // The spooler watch reads the printer every two seconds; the heartbeat tells what it last saw.
            var seen = Status;
            var printer = seen.PrinterName;
            var wire = SpoolerMonitor.ToWire(seen.Spooler);
            try
            {
                var ack = await channel.HeartbeatAsync(wire, printer ?? string.Empty, ct).ConfigureAwait(false);
                var mode = ack is { Ok: true }
                    ? ack.Mode
                    : (await _api.HeartbeatAsync(token, wire, printer, ct).ConfigureAwait(false)).Mode;
                Update(s => s with { Mode = mode, Online = true, LastHeartbeatAt = DateTimeOffset.UtcNow });
            }
            catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized) { EndSession("device.revoked"); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                _log.Warn(Guid.NewGuid().ToString(), "heartbeat.failed", Actor.Connector, DispatchEngine.F(("error", e.Message)));
                Update(s => s with { Online = false });
            }
            await Task.Delay(Constants.HeartbeatInterval, ct).ConfigureAwait(false);
        }
    }

    private static async Task PollQueueAsync(ChannelWriter<string?> work, CancellationToken ct)
    {
        while (true)
        {
            work.TryWrite(null);
            await Task.Delay(Constants.QueuePoll, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One engine call at a time: the engine's gate would turn a second caller away, and it never
    /// clears Active itself.
    /// </summary>
    private async Task WorkAsync(ChannelReader<string?> work, CancellationToken ct)
    {
        await foreach (var orderId in work.ReadAllAsync(ct).ConfigureAwait(false))
        {
            try
            {
                var spooler = Sample(_state.PrinterName);
                await (orderId is null
                    ? _engine.SyncAsync(Status.Mode ?? string.Empty, spooler, ct)
                    : _engine.JalvirenAsync(orderId, spooler, ct)).ConfigureAwait(false);
            }
            catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized) { EndSession("device.revoked"); }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                // A journalled print that failed is finished by the next sync.
                _log.Warn(Guid.NewGuid().ToString(), "dispatch.interrupted", Actor.Connector, DispatchEngine.F(("error", e.Message)));
            }
            finally { _engine.ClearActive(); }
        }
    }

    /// <summary>Reads the chosen printers for the whole life of the service, paired or not.</summary>
    private async Task WatchSpoolerAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var printer = _state.PrinterName;
                if (printer is null && SpoolerMonitor.DefaultPrinterName() is { } found)
                {
                    _state.SetPrinter(found);
                    printer = found;
                }
                var colour = _state.ColourPrinterName;
                var problem = printer is null ? null : SpoolerMonitor.Attention(printer);
                var colourProblem = colour is null ? null : SpoolerMonitor.Attention(colour);
                var spooler = Sample(printer);
                Update(s => s with
                {
                    PrinterName = printer, PrinterProblem = problem, ColourPrinterProblem = colourProblem, Spooler = spooler
                });
            }
            catch (Exception e)
            {
                _log.Warn(Guid.NewGuid().ToString(), "spooler.unreadable", Actor.Connector, DispatchEngine.F(("error", e.Message)));
            }
            await Delay(Constants.SpoolerPoll, stop).ConfigureAwait(false);
        }
    }

    /// <summary>A refusal, a lost connection or a timeout, and not the service stopping: worth trying again.</summary>
    private static bool Passing(Exception e, CancellationToken ct) =>
        e is ApiException or HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested;

    /// <summary>No printer chosen reads as an error, as a printer Windows doesn't know does.</summary>
    private static SpoolerState Sample(string? printer) =>
        printer is null ? SpoolerState.Error : SpoolerMonitor.Sample(printer);

    /// <summary>Clears the token and ends the paired session; the run loop then pairs again.</summary>
    private void EndSession(string @event)
    {
        _state.ClearToken();
        _log.Info(Guid.NewGuid().ToString(), @event, Actor.Connector);
        lock (_gate) _session?.Cancel();
    }

    private void Update(Func<ConnectorStatus, ConnectorStatus> change)
    {
        lock (_gate)
        {
            var next = change(Status);
            if (next == Status) return;
            Status = next;
            // Raised under the lock so listeners see the changes in the order they were made.
            StatusChanged?.Invoke(this, next);
        }
    }

    private static async Task Delay(TimeSpan wait, CancellationToken stop)
    {
        try { await Task.Delay(wait, stop).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The loops are waited for, so the channel is closed before the client goes.
        try { _run?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }
        _engine.Dispose();
        _api.Dispose();
        _stop.Dispose();
    }
}
