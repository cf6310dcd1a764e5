using System.Net.Http.Json;
using System.Text.Json;
using Jalviren.Connector.Api;
using Jalviren.Connector.Printing;
using Jalviren.Connector.Services;

namespace Jalviren.Connector.Tests;

/// <summary>
/// The jobs, through ConnectorService as App joins it: LocalState from a settings.json that points
/// at the backend stand-in, the stand-in printers, a StructuredLogger, Start and StatusChanged.
/// </summary>
public sealed class ConnectorServiceTests : IDisposable
{
    private readonly Workspace _space = new();
    private readonly Backend _backend = new();
    /// <summary>
    /// Every status the service raised, so a test can check that a phase occurred even if it has
    /// already passed.
    /// </summary>
    private readonly List<ConnectorStatus> _seen = [];
    private ConnectorService? _service;

    /// <summary>
    /// The service is disposed first, so it stops before the backend and the files it uses go away.
    /// </summary>
    public void Dispose()
    {
        _service?.Dispose();
        _backend.Dispose();
        _space.Dispose();
    }

    private ConnectorService Start()
    {
        var state = _space.State(_backend.Url);
        // The state points at a loopback backend, so LocalState honours a configured test output
        // folder (see LocalStateTests).
        PdfPrinter.TestOutputFolder = state.TestOutputFolder;
        _service = new ConnectorService(state, _space.Log);
        _service.StatusChanged += (_, status) => { lock (_seen) _seen.Add(status); };
        _service.Start();
        return _service;
    }

    /// <summary>
    /// Polls Status for up to 30 seconds by default; throws a null reference if Start has not been
    /// called.
    /// </summary>
    private Task<ConnectorStatus> Until(Func<ConnectorStatus, bool> condition, int seconds = 30) =>
        Eventually.Until(() => Task.FromResult(_service!.Status), condition, seconds);

    private async Task<ConnectorService> Paired(string mode = "Auto")
    {
        _space.Printer("Front", isDefault: true);
        await _backend.Post("shop/mode", new { mode });
        var service = Start();
        var pairing = await Until(s => s.PairingCode is not null);
        // Posting the code the service displays stands in for the shop typing it in.
        await _backend.Post("shop/pairing", new { code = pairing.PairingCode, shop_name = "Copy Corner" });
        await Until(s => s.Phase == ConnectorPhase.Paired && s.Online && s.PushConnected && s.Mode == mode);
        return service;
    }

    /// <summary>
    /// Polls the backend's order record, for up to 40 seconds by default, until its state string
    /// matches.
    /// </summary>
    private Task<JsonElement> OrderState(string orderId, string state, int seconds = 40) =>
        Eventually.Until(() => _backend.Order(orderId), o => o.GetProperty("state").GetString() == state, seconds);

    [Fact]
    public async Task Pairs_with_the_code_the_shop_enters_and_keeps_the_token()
    {
        var service = Start();
        var pairing = await Until(s => s.Phase == ConnectorPhase.Pairing && s.PairingCode is { Length: 8 });
        // The code must still be valid for more than nine minutes from now.
        Assert.True(pairing.PairingExpiresAt > DateTimeOffset.UtcNow.AddMinutes(9));

        await _backend.Post("shop/pairing", new { code = pairing.PairingCode, shop_name = "Copy Corner" });
        var paired = await Until(s => s.Phase == ConnectorPhase.Paired && s.ShopName == "Copy Corner");

        Assert.Null(paired.PairingCode);
        // Loading a fresh LocalState from disk shows that the shop name and token were saved, not
        // just held in memory.
        var reloaded = Config.LocalState.Load(_space.Shared, _space.User);
        Assert.Equal("Copy Corner", reloaded.ShopName);
        Assert.NotNull(reloaded.ReadToken());
        Assert.Contains(_seen, s => s.Phase == ConnectorPhase.Pairing);
    }

    [Fact]
    public async Task Stays_online_with_heartbeats_that_carry_the_printer_and_its_state()
    {
        var service = await Paired();

        Assert.NotNull(service.Status.LastHeartbeatAt);
        Assert.Equal("Front", service.Status.PrinterName);
        // Exactly one device exists, and its printer and spool state came from the service's
        // heartbeat.
        var device = (await _backend.Shop.GetFromJsonAsync<JsonElement[]>("shop/devices"))!.Single();
        Assert.Equal("Front", device.GetProperty("printer_name").GetString());
        Assert.Equal("idle", device.GetProperty("spool_state").GetString());
    }

    [Fact]
    public async Task Shows_the_waiting_queue_as_soon_as_the_shop_adds_an_order()
    {
        await Paired("Assisted");
        var first = await _backend.AddOrder("A-1", pages: 2, copies: 2);
        var second = await _backend.AddOrder("A-2");

        var status = await Until(s => s.Queue.Count == 2, seconds: 10);
        Assert.Equal([first, second], status.Queue.Select(q => q.OrderId));
        Assert.True(status.Queue[0].IsHead);
        // Billed pages are pages times copies: 2 × 2 = 4.
        Assert.Equal(4, status.Queue[0].PagesBilled);
    }

    [Fact]
    public async Task Prints_a_paid_order_by_itself_in_Auto_and_reports_it_done()
    {
        await Paired();
        var order = await _backend.AddOrder("A-7", pages: 2);

        var done = await OrderState(order, "completed");

        var pdf = Assert.Single(_space.Spooled("Front"));
        // The spooled PDF has the order's two pages.
        Assert.Equal(2, PDFtoImage.Conversion.GetPageCount(File.ReadAllBytes(pdf)));
        Assert.Empty(_space.Queued("Front"));
        Assert.Equal("1", done.GetProperty("spooler_job_id").GetString());
        await Until(s => s.Active is null && s.Queue.Count == 0);
    }

    [Fact]
    public async Task Prints_a_counter_order_only_on_the_clerks_press()
    {
        var service = await Paired("Assisted");
        // A counter payment is allowed only in Assisted mode with an authoriser (see
        // DispatchTests), so it must wait for the clerk.
        var order = await _backend.AddOrder("C-1", paymentMethod: "pay_at_shop", authorisedBy: "clerk-anna");
        await Until(s => s.Queue.Count == 1);
        // The order is still waiting two seconds after it was queued, which shows nothing printed
        // it on its own.
        await Task.Delay(TimeSpan.FromSeconds(2));
        Assert.Equal("waiting", (await _backend.Order(order)).GetProperty("state").GetString());

        service.PrintOrder(order);

        await OrderState(order, "completed");
        Assert.Single(_space.Spooled("Front"));
    }

    [Fact]
    public async Task A_cancel_from_the_shop_takes_the_job_out_of_the_spooler()
    {
        await Paired();
        var order = await _backend.AddOrder("X-1", pages: 6);
        await Eventually.Until(() => Task.FromResult(_space.Queued("Front")), q => q.Length == 1);
        // Hold the printer so the job is still in its queue when the cancel comes.
        _space.Conditions("Front", "paused");

        await _backend.Post($"shop/orders/{order}/cancel", new { });

        // The log must record a cancellation that removed the job from the spooler, not just a
        // state change.
        await Eventually.Until(() => Task.FromResult(_space.LogLines.ToArray()),
            lines => lines.Any(l => l.Contains("dispatch.cancelled") && l.Contains("\"removed_from_spooler\":true")), 10);
        Assert.Empty(_space.Queued("Front"));
        Assert.Equal("cancelled", (await _backend.Order(order)).GetProperty("state").GetString());
    }

    [Fact]
    public async Task Follows_the_shops_mode_and_prints_nothing_while_paused()
    {
        await Paired();
        await _backend.Post("shop/mode", new { mode = "Paused" });
        await Until(s => s.Mode == "Paused", seconds: 5);
        var order = await _backend.AddOrder("P-1");
        await Until(s => s.Queue.Count == 1);
        // After three seconds in Paused mode, nothing has spooled; switching back to Auto must
        // then print the waiting order.
        await Task.Delay(TimeSpan.FromSeconds(3));
        Assert.Empty(_space.Spooled("Front"));

        await _backend.Post("shop/mode", new { mode = "Auto" });

        await OrderState(order, "completed");
    }

    [Fact]
    public async Task Colour_goes_to_the_chosen_colour_printer()
    {
        _space.Printer("Colour Jet", colour: true);
        var service = await Paired();

        service.SetColourPrinter("Colour Jet");
        Assert.Equal("Colour Jet", service.Status.ColourPrinterName);
        var order = await _backend.AddOrder("K-1", colourMode: "colour");

        await OrderState(order, "completed");
        Assert.Single(_space.Spooled("Colour Jet"));
        Assert.Empty(_space.Spooled("Front"));
        Assert.Equal("Colour Jet", Config.LocalState.Load(_space.Shared, _space.User).ColourPrinterName);
    }

    [Fact]
    public async Task Reports_a_printer_problem_and_waits_for_it_before_printing()
    {
        var service = await Paired("Assisted");
        _space.Conditions("Front", "out_of_paper");
        // One out_of_paper condition must show as the "Add paper" problem and an Error spooler
        // state.
        await Until(s => s.PrinterProblem == "Add paper" && s.Spooler == SpoolerState.Error, seconds: 10);

        var order = await _backend.AddOrder("J-1");
        await Until(s => s.Queue.Count == 1);
        service.PrintOrder(order);
        var waiting = await Until(s => s.Active?.Stage == "Waiting for the printer" && s.LastError is not null);
        // The error text names the printer before the problem.
        Assert.Equal("Front: Add paper", waiting.LastError);
        Assert.Empty(_space.Spooled("Front"));

        // Calling Conditions with none clears the problem, and the held order must then print.
        _space.Conditions("Front");
        await OrderState(order, "completed");
        await Until(s => s.PrinterProblem is null && s.LastError is null);
    }

    [Fact]
    public async Task Unlinking_and_a_revoked_device_both_go_back_to_pairing()
    {
        var service = await Paired("Assisted");
        await _backend.AddOrder("U-1");
        await Until(s => s.Queue.Count == 1);

        service.Unlink();
        var pairing = await Until(s => s.Phase == ConnectorPhase.Pairing && s.PairingCode is not null);
        // Unlinking empties the queue and deletes the saved token.
        Assert.Empty(pairing.Queue);
        Assert.Null(Config.LocalState.Load(_space.Shared, _space.User).ReadToken());

        // Pairs again without a shop name.
        await _backend.Post("shop/pairing", new { code = pairing.PairingCode });
        await Until(s => s.Phase == ConnectorPhase.Paired && s.Online);
        // The newest device is the last in the list; revoking it must lead back to pairing with a
        // new code.
        var device = (await _backend.Shop.GetFromJsonAsync<JsonElement[]>("shop/devices"))!.Last();
        await _backend.Post($"shop/devices/{device.GetProperty("device_id").GetString()}/revoke", new { });

        await Until(s => s.Phase == ConnectorPhase.Pairing && s.PairingCode is not null && s.PairingCode != pairing.PairingCode);
        Assert.Contains(_space.LogLines, l => l.Contains("\"device.revoked\""));
    }

    [Fact]
    public async Task Finishes_a_print_left_in_the_journal_by_a_crash()
    {
        var service = await Paired("Assisted");
        var order = await _backend.AddOrder("R-1");
        using var api = new ApiClient(_backend.Url);
        var token = Config.LocalState.Load(_space.Shared, _space.User).ReadToken()!;
        // Claims the dispatch directly with the saved token, as the service would have before the
        // crash.
        var dispatch = await api.ClaimAsync(token, order, "idle", "Assisted", Guid.NewGuid(), default);
        // As a crash leaves it: the spooler took the job, nothing was reported.
        new DispatchJournal().Save(new PendingDispatch(dispatch, "Front", "submitted", "41", Guid.NewGuid()));

        // Posting the unchanged mode gives the service something to react to; the journal entry
        // must then be finished with job id 41 reported, and the journal cleared.
        await _backend.Post("shop/mode", new { mode = "Assisted" });

        var done = await OrderState(order, "completed");
        Assert.Equal("41", done.GetProperty("spooler_job_id").GetString());
        Assert.Null(new DispatchJournal().Load());

        // A restart that lost the journal's clearing repeats the completion under a new key: the
        // backend refuses it as already completed, and that ends the report.
        new DispatchJournal().Save(new PendingDispatch(dispatch, "Front", "completed", "41", Guid.NewGuid()));
        await _backend.Post("shop/mode", new { mode = "Assisted" });
        await Eventually.Until(() => Task.FromResult(new DispatchJournal().Load()), pending => pending is null);
    }
}
