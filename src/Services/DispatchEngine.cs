/*
 * Claims orders from the backend, downloads their documents, sends them to the local printers and
 * reports each outcome back. A single-slot semaphore lets only one claim, resume or print run at a
 * time, and overlapping calls return at once instead of queuing. A journal records a print before
 * it reaches the spooler ("submitting"), after the spooler accepts it ("submitted") and after its
 * pages leave ("completed"). Because of that record, a later SyncAsync resumes reporting instead
 * of claiming again, and a "submitting" entry is handed to the clerk as an uncertain result.
 * Failures before the journal is written are reported to the backend, which may return a fresh
 * dispatch to retry. Progress, problems and notices go out through events, and OnDispatchCancel
 * sets a shared id that the download, wait and watch steps poll.
 */
using System.Net;
using System.Net.Http;
using Jalviren.Connector.Api;
using Jalviren.Connector.Logging;
using Jalviren.Connector.Printing;

namespace Jalviren.Connector.Services;

/// <summary>
/// Runs one print at a time after several independent eligibility checks.
/// </summary>
public sealed class DispatchEngine : IDisposable
{
    // How long a dispatch waits for a printer that needs attention before it
    // fails.
    internal static TimeSpan ReadyWait { get; set; } = TimeSpan.FromMinutes(4);

    private readonly ApiClient _api;
    private readonly StructuredLogger _log;
    /// <summary>
    /// Supplies the current bearer token. It is called again for every request, so each call picks
    /// up whatever value is current at that moment.
    /// </summary>
    private readonly Func<string> _token;
    /// <summary>
    /// Maps "needs colour" to a chosen printer name. A null result means no printer is chosen for
    /// that kind.
    /// </summary>
    private readonly Func<bool, string?> _printer;
    /// <summary>
    /// Held by every path that claims, prints or resumes. WaitAsync(0) makes a second caller give
    /// up immediately rather than wait.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly DispatchJournal _journal;
    /// <summary>
    /// Written by OnDispatchCancel on another thread and polled by the running dispatch, hence
    /// volatile. Only the most recent cancelled id is kept.
    /// </summary>
    private volatile string? _cancelledDispatchId;

    public event Action<ActiveJob?>? ActiveChanged;
    public event Action<IReadOnlyList<QueueEntry>>? QueueUpdated;
    public event Action<string?>? Problem;
    /// <summary>Non-blocking advisory, for example about the media being loaded.</summary>
    public event Action<string>? Notice;

    public DispatchEngine(ApiClient api, StructuredLogger log,
        Func<string> token, Func<bool, string?> printer, DispatchJournal? journal = null)
    {
        _api = api; _log = log; _token = token; _printer = printer;
        _journal = journal ?? new DispatchJournal();
    }

    public ActiveJob? Active { get; private set; }

    /// <summary>Legacy rows pass as they are; other rows need acceptance and a matching payment state.</summary>
    internal static bool PaymentAllowsDispatch(Dispatch dispatch)
    {
        // All three fields must read "legacy" for the bypass. Any other row must be "accepted"
        // before its payment method is checked.
        if (dispatch.PaymentMethod == "legacy" && dispatch.PaymentVerification == "legacy" &&
            dispatch.ApprovalState == "legacy") return true;
        if (dispatch.ApprovalState != "accepted") return false;
        // "recorded" means a clerk-driven Assisted dispatch with a named authorizer. For example,
        // pay_at_shop with Assisted mode, an authorizer and verification "unpaid" passes. The same
        // row in Auto mode fails, because recorded is false.
        var recorded = dispatch.DispatchMode == "Assisted" &&
            !string.IsNullOrWhiteSpace(dispatch.ManualPrintAuthorizedBy);
        // Unknown payment methods fall to the default arm and are refused. merchant_checkout needs
        // provider verification but no authorizer.
        return dispatch.PaymentMethod switch
        {
            "pay_at_shop" => recorded &&
                dispatch.PaymentVerification is "unpaid" or "shop_confirmed",
            "direct_upi" => recorded && dispatch.PaymentVerification
                is "shop_confirmed" or "provider_verified",
            "merchant_checkout" => dispatch.PaymentVerification == "provider_verified" &&
                dispatch.DispatchMode is "Auto" or "Assisted",
            _ => false
        };
    }

    /// <summary>Refreshes the queue and, in Auto mode with an idle printer, prints its head.</summary>
    public async Task SyncAsync(string mode, SpoolerState spooler, CancellationToken ct)
    {
        // A print left in the journal is finished before anything new is claimed.
        if (await ResumePendingAsync(ct).ConfigureAwait(false)) return;
        QueueResponse queue;
        try
        {
            // A 401 is rethrown to the caller. Network errors and timeouts not caused by the
            // caller's token just skip this round. A cancellation requested through ct propagates.
            queue = await _api.GetQueueAsync(_token(), ct).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized)
        { throw; }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) &&
                                  !ct.IsCancellationRequested)
        { return; }
        QueueUpdated?.Invoke(queue.Orders);
        // Auto printing depends on the mode the queue itself reports, an idle spooler and no job
        // already active.
        if (queue.Mode != "Auto" || spooler != SpoolerState.Idle || Active != null) return;
        var head = queue.Orders.FirstOrDefault(o => o.IsHead);
        if (head == null) return;
        await ClaimAndPrintAsync(head.OrderId, "Auto", spooler, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Clerk-triggered print of any order, always claimed in "Assisted" mode. This is what lets
    /// pay_at_shop and direct_upi orders pass the checks.
    /// </summary>
    public Task JalvirenAsync(string orderId, SpoolerState spooler, CancellationToken ct) =>
        ClaimAndPrintAsync(orderId, "Assisted", spooler, ct);

    /// <summary>
    /// Marks the dispatch as cancelled and removes its document from the
    /// spooler of each chosen printer.
    /// </summary>
    public void OnDispatchCancel(string orderId, string dispatchId)
    {
        _cancelledDispatchId = dispatchId;
        // Both the monochrome and the colour printer are tried. Nulls are dropped, and a printer
        // chosen for both roles is only cancelled once.
        var printers = new[] { _printer(false), _printer(true) }.OfType<string>().Distinct(StringComparer.Ordinal);
        foreach (var printer in printers)
        {
            // The spooler document is found by the same name used when printing, so a cancel only
            // reaches this dispatch's job.
            var removed = PdfPrinter.TryCancel(printer, DocumentName(dispatchId));
            _log.Info(Guid.NewGuid().ToString(), "dispatch.cancelled", Actor.Connector,
                F(("order_id", orderId), ("dispatch_id", dispatchId), ("removed_from_spooler", removed)));
        }
    }

    private async Task ClaimAndPrintAsync(string orderId, string mode, SpoolerState spooler, CancellationToken ct)
    {
        // If another dispatch or resume holds the slot, this request is dropped, not deferred.
        if (!await _one.WaitAsync(0, ct).ConfigureAwait(false)) return;  // one at a time
        try
        {
            // A receipt can be lost after the spooler accepted the print.
            var pending = _journal.Load();
            // The journal is checked again inside the lock, so a leftover print is finished before
            // any new claim.
            if (pending != null) { await FinishSubmittedAsync(pending, ct).ConfigureAwait(false); return; }
            Dispatch dispatch;
            try
            {
                // These error codes mean the order is no longer claimable by this connector. They
                // end the attempt quietly, without raising a Problem.
                dispatch = await _api.ClaimAsync(_token(), orderId, SpoolerMonitor.ToWire(spooler),
                    mode, Guid.NewGuid(), ct).ConfigureAwait(false);
            }
            catch (ApiException e) when (e.ErrorCode is "NOT_QUEUE_HEAD" or "PRINTER_BUSY"
                or "MODE_STALE" or "SHOP_PAUSED" or "ORDER_TRANSITION_FORBIDDEN")
            { return; }

            // Unpaid counter orders need an explicit clerk action; checked before
            // the document is even downloaded.
            if (mode == "Auto" && dispatch.PaymentMethod is "pay_at_shop" or "direct_upi")
            {
                Problem?.Invoke("This order requires a deliberate manual print action.");
                return;
            }
            // Claim failures other than the listed codes and the Auto payment refusal propagate to
            // the caller.
            await RunDispatchAsync(dispatch, ct).ConfigureAwait(false);
        }
        finally { _one.Release(); }
    }

    private async Task RunDispatchAsync(Dispatch dispatch, CancellationToken ct)
    {
        // One correlation id ties together the logs of every retry attempt of this dispatch.
        var correlationId = Guid.NewGuid().ToString();
        while (true)
        {
            // Last guard: payment and shop approval must allow this print.
            if (!PaymentAllowsDispatch(dispatch))
            {
                Problem?.Invoke("Payment and shop approval do not authorize this print job.");
                return;
            }
            // Each attempt, including retries with a new dispatch from the backend, starts again
            // at the "Downloading" stage.
            SetActive(new ActiveJob(dispatch.OrderId, dispatch.ShortId, dispatch.DispatchId,
                dispatch.Attempt, "Downloading", 0, 0));
            _log.Info(correlationId, "dispatch.started", Actor.Connector,
                F(("order_id", dispatch.OrderId), ("dispatch_id", dispatch.DispatchId), ("attempt", dispatch.Attempt)));

            string? failure = null;
            try
            {
                var files = await DownloadAllAsync(dispatch, ct).ConfigureAwait(false);
                // A cancel that arrived during the download ends the run with no report to the
                // backend.
                if (_cancelledDispatchId == dispatch.DispatchId) return;
                var specs = new List<(PrintSpec Spec, byte[] Bytes)>();
                foreach (var (doc, bytes) in files)
                {
                    // Each document picks its printer by colour mode. A missing printer becomes a
                    // failure that the general catch reports.
                    var colour = doc.ColourMode == "colour";
                    var spec = new PrintSpec(
                        _printer(colour) ?? throw new CannotPrintException("No printer is chosen on this PC."),
                        doc.PaperSize, colour, doc.Duplex, doc.Copies, DocumentName(dispatch.DispatchId));
                    // A non-null advice from Check is only shown as a Notice; printing continues.
                    var advice = PdfPrinter.Check(bytes, doc.PageCount, spec);
                    if (advice != null) Notice?.Invoke($"{dispatch.ShortId}: {advice}");
                    specs.Add((spec, bytes));
                }

                // Printers are listed in document order without repeats. printers[0] becomes the
                // journal's single printer. With no documents the list is empty, and indexing it
                // throws into the general catch.
                var printers = specs.Select(job => job.Spec.PrinterName).Distinct(StringComparer.Ordinal).ToList();
                // Wait for the printers to clear before submitting; the claim is
                // already ours.
                await WaitUntilReadyAsync(printers, dispatch, ct).ConfigureAwait(false);
                if (_cancelledDispatchId == dispatch.DispatchId) return;
                // Pages counts copies. For example, a 3-page document with 2 copies plus a 1-page
                // single copy gives 7.
                SetActive(Active! with { Stage = "Printing", Pages = files.Sum(f => f.Doc.PageCount * f.Doc.Copies) });
                string? jobId = null;
                // The journal records the submission before any document reaches the spooler.
                var submitted = new PendingDispatch(dispatch, printers[0], "submitting",
                    null, Guid.NewGuid(), printers);
                // This entry is saved before anything reaches the spooler. If the process dies
                // mid-print, resume sees "submitting" and asks the clerk instead of printing
                // twice.
                _journal.Save(submitted);
                foreach (var (spec, bytes) in specs)
                {
                    var accepted = PdfPrinter.Print(bytes, spec);
                    // ??= keeps the first non-null job id returned, so the report names the first
                    // accepted document's job.
                    jobId ??= accepted;
                }
                submitted = submitted with { Stage = "submitted", JobId = jobId };
                // Saving "submitted" after every document is accepted lets a resume report the
                // print as dispatched rather than uncertain.
                _journal.Save(submitted);
                // Report the submission and follow the job to completion.
                await FinishSubmittedAsync(submitted, ct).ConfigureAwait(false);
                return;
            }
            catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized) { throw; }
            catch (ApiException e) when (e.ErrorCode == "DISPATCH_STALE")
            {
                // A stale dispatch belongs to nobody now, so its journal entry is dropped and
                // nothing is reported.
                _journal.Clear();
                _log.Warn(correlationId, "dispatch.stale", Actor.Connector, F(("order_id", dispatch.OrderId), ("dispatch_id", dispatch.DispatchId)));
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                // Once a journal entry exists the print may already be in the spooler. The error
                // is rethrown instead of being reported as a dispatch failure, and the next
                // SyncAsync resumes from the journal.
                if (_journal.Load() != null) throw;
                failure = e.Message;
            }

            if (failure == null)
            {
                await _api.CompletedAsync(_token(), dispatch.OrderId,
                    dispatch.DispatchId, Guid.NewGuid(), ct).ConfigureAwait(false);
                _log.Info(correlationId, "dispatch.completed", Actor.Connector,
                    F(("order_id", dispatch.OrderId), ("dispatch_id", dispatch.DispatchId)));
                Problem?.Invoke(null);
                return;
            }
            // A cancel during the printer wait can also surface as a failure. It is swallowed here
            // without reporting.
            if (_cancelledDispatchId == dispatch.DispatchId) return;
            _log.Warn(correlationId, "dispatch.failed", Actor.Connector,
                F(("order_id", dispatch.OrderId), ("dispatch_id", dispatch.DispatchId), ("reason", failure)));
            var result = await _api.DispatchErrorAsync(_token(), dispatch.OrderId, dispatch.DispatchId, failure,
                Guid.NewGuid(), ct).ConfigureAwait(false);
            // The backend decides whether to retry. Without a new dispatch the clerk is told the
            // attempt count and the loop ends.
            if (!result.Retry || result.Dispatch == null)
            {
                Problem?.Invoke(
                    $"Order {dispatch.ShortId} could not be printed after {result.Attempts} attempts. Check the printer, then use the shop app.");
                return;
            }
            // The loop runs again with the backend's new dispatch, rechecking payment and
            // downloading fresh.
            dispatch = result.Dispatch;
        }
    }

    private async Task<bool> ResumePendingAsync(CancellationToken ct)
    {
        // A cheap check without the lock. With no journal entry SyncAsync goes on to fetch the
        // queue.
        if (_journal.Load() == null) return false;
        // Returning true while another task holds the slot keeps SyncAsync from claiming anything
        // this round.
        if (!await _one.WaitAsync(0, ct).ConfigureAwait(false)) return true;
        try
        {
            // Reloaded under the lock because the holder that just released it may have cleared
            // the entry.
            var pending = _journal.Load();
            if (pending != null)
                await FinishSubmittedAsync(pending, ct).ConfigureAwait(false);
            return true;
        }
        finally { _one.Release(); }
    }

    private async Task FinishSubmittedAsync(PendingDispatch pending, CancellationToken ct)
    {
        var dispatch = pending.Dispatch;
        SetActive(new ActiveJob(dispatch.OrderId, dispatch.ShortId, dispatch.DispatchId,
            dispatch.Attempt, "Reporting print", 0, 0));
        try
        {
            // A print stopped between journalling and submission has an
            // unknown outcome. Never guess; refresh the dispatch's URLs and
            // ask the clerk to resolve it.
            if (pending.Stage == "submitting")
            {
                // The result is unknown, so the URLs are refreshed and the clerk decides. Nothing
                // is reported as printed or failed, and the entry stays in the journal.
                await _api.ReissueDocumentUrlsAsync(_token(), dispatch.OrderId, dispatch.DispatchId, ct)
                    .ConfigureAwait(false);
                Problem?.Invoke("Order " + dispatch.ShortId +
                    " has an uncertain print result. Check the printer and resolve it in the shop app before printing again.");
                return;
            }
            if (pending.Stage == "submitted")
            {
                // The job id is reported once with retries before the spooler is watched.
                await RetryReportAsync(() => _api.DispatchedAsync(
                    _token(), dispatch.OrderId, dispatch.DispatchId, pending.JobId, ct),
                    ct).ConfigureAwait(false);
                // When the journal entry has no printer list, only its single printer is watched.
                var printerProblem = await WatchAsync(pending.Printers
                    ?? new[] { pending.Printer }, dispatch, ct).ConfigureAwait(false);
                if (printerProblem != null)
                {
                    // Rewinding to "submitting" means the next resume treats this print as
                    // uncertain and asks the clerk again, instead of reporting it complete.
                    _journal.Save(pending with { Stage = "submitting" });
                    Problem?.Invoke(
                        $"Order {dispatch.ShortId}: {printerProblem}. Check the printer and resolve it in the shop app.");
                    return;
                }
                // Recording "completed" before the report lets a resume skip straight to the
                // completion call below.
                pending = pending with { Stage = "completed" };
                _journal.Save(pending);
            }
            // The journal's CompletionKey is sent on every try and every resume, so repeats carry
            // the same key. The journal is only cleared after this call returns.
            await RetryReportAsync(() => _api.CompletedAsync(_token(), dispatch.OrderId,
                dispatch.DispatchId, pending.CompletionKey, ct), ct).ConfigureAwait(false);
            _journal.Clear();
            Problem?.Invoke(null);
        }
        catch (ApiException e) when (e.ErrorCode == "DISPATCH_STALE")
        { _journal.Clear(); }
    }

    private async Task RetryReportAsync<T>(Func<Task<T>> report, CancellationToken ct)
    {
        // Six tries with waits of 1, 2, 4, 8, 16 and 30 seconds, since 2^5 = 32 is capped at 30.
        // That is about a minute before the last error is thrown.
        const int maximumAttempts = 6;
        ApiException? last = null;
        for (var i = 0; i < maximumAttempts; i++)
        {
            try
            {
                await report().ConfigureAwait(false);
                return;
            }
            catch (ApiException e) when (e.ErrorCode == "DISPATCH_STALE")
            {
                // A stale dispatch or a cancelled order ends reporting as if it had succeeded,
                // because there is nothing left to acknowledge.
                return;
            }
            catch (ApiException e) when (e.ErrorCode == "ORDER_CANCELLED")
            {
                return;
            }
            // A repeated completion is refused as a transition from completed. Only the completion
            // report answers a StateResponse; the lambda's own method name never names its call.
            catch (ApiException e) when (e.ErrorCode == "INVALID_STATE_TRANSITION" &&
                typeof(T) == typeof(StateResponse))
            {
                return;
            }
            catch (ApiException e) when (e.ErrorCode == "IDEMPOTENCY_CONFLICT") { return; }
            catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized) { throw; }
            catch (ApiException e) when (e.Status is >= HttpStatusCode.InternalServerError
                or HttpStatusCode.TooManyRequests or 0 || e.Status == HttpStatusCode.Forbidden || e.Status == HttpStatusCode.GatewayTimeout)
            {
                last = e;
                // The delay honours ct, so a cancellation stops the backoff with an
                // OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, i))), ct).ConfigureAwait(false);
            }
        }
        throw last ?? new ApiException(HttpStatusCode.InternalServerError,
            new ApiErrorBody("PRINTED_REPORT_FAILED", null, "The backend did not acknowledge the print result.", null));
    }

    /// <summary>
    /// Downloads every document of the dispatch in position order.
    ///
    /// A rejected URL (400, 401 or 403) is reissued once for that document and
    /// the download is retried. Anything else propagates.
    /// </summary>
    private async Task<List<(DispatchDocument Doc, byte[] Bytes)>> DownloadAllAsync(
        Dispatch dispatch, CancellationToken ct)
    {
        var files = new List<(DispatchDocument Doc, byte[] Bytes)>();
        // Position decides print order, since documents are sent to the spooler in the order of
        // this list.
        var documents = dispatch.Documents.OrderBy(d => d.Position).ToList();
        foreach (var doc in documents)
        {
            byte[] bytes;
            try
            {
                bytes = await _api.DownloadAsync(doc.Url, ct).ConfigureAwait(false);
            }
            // 400/401/403 from the source store mean the signature,
            // not the document, is bad.
            catch (ApiException e) when (
                e.Status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden)
            {
                // The reissue covers the whole dispatch, but only this document's new URL is used.
                // Later documents still try their original URLs first.
                var refreshed = await _api.ReissueDocumentUrlsAsync(_token(), dispatch.OrderId,
                    dispatch.DispatchId, ct).ConfigureAwait(false);
                // First throws if the reissued set lacks this document id. A second failed
                // download is not caught and propagates.
                var fresh = refreshed.Documents.First(d => d.DocumentId == doc.DocumentId);
                bytes = await _api.DownloadAsync(fresh.Url, ct).ConfigureAwait(false);
            }
            files.Add((doc, bytes));
        }
        return files;
    }

    /// <summary>
    /// Waits while any of the printers needs attention, showing the problem.
    /// Returns once they are ready or the dispatch is cancelled, and fails
    /// once <see cref="ReadyWait"/> has passed.
    /// </summary>
    private async Task WaitUntilReadyAsync(
        IReadOnlyList<string> printers, Dispatch dispatch, CancellationToken ct)
    {
        // The deadline is fixed when waiting starts; showing problems does not extend it.
        var until = DateTimeOffset.UtcNow + ReadyWait;
        var said = false;
        while (true)
        {
            // Only the first printer needing attention is reported, as "printer: reason".
            var problem = printers.Select(p => SpoolerMonitor.Attention(p) is { } why ? $"{p}: {why}" : null)
                .FirstOrDefault(a => a != null);
            if (problem == null || _cancelledDispatchId == dispatch.DispatchId)
            {
                // The earlier problem message is cleared only if this call showed one.
                if (said) Problem?.Invoke(null);
                return;
            }
            if (DateTimeOffset.UtcNow >= until)
                throw new CannotPrintException(problem);
            SetActive(Active! with { Stage = "Waiting for the printer" });
            Problem?.Invoke(problem);
            said = true;
            // Polls at the spooler interval until the printers clear, the dispatch is cancelled or
            // the deadline passes.
            await Task.Delay(Constants.SpoolerPoll, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Follows the job in the spooler until its pages have printed.
    ///
    /// Returns the reason to report, or null once the spooler confirms the
    /// pages left. The time limit restarts whenever progress is seen, within
    /// an overall bound of two hours.
    /// </summary>
    private async Task<string?> WatchAsync(IReadOnlyList<string> printers,
        Dispatch dispatch, CancellationToken ct)
    {
        SetActive(Active! with { Stage = "Printing", Pages = dispatch.Documents.Sum(d => d.PageCount * d.Copies) });
        var name = DocumentName(dispatch.DispatchId);
        // alive moves forward on each sign of progress. PrintTimeout is measured from it, while
        // latest stays fixed two hours after the start.
        var alive = DateTimeOffset.UtcNow;                       // when we last saw evidence
        var latest = alive + TimeSpan.FromHours(2);              // never run past this, however busy
        var seen = 0;
        string? said = null;
        while (DateTimeOffset.UtcNow < alive + Constants.PrintTimeout && DateTimeOffset.UtcNow < latest)
        {
            await Task.Delay(Constants.SpoolerPoll, ct).ConfigureAwait(false);
            // A cancel returns "cancelled" as the printer problem, so the caller rewinds the
            // journal to "submitting".
            if (_cancelledDispatchId == dispatch.DispatchId) return "cancelled";
            var progress = 0;
            var gone = false;
            string? attention = null;
            foreach (var printer in printers)
            {
                var outcome = PdfPrinter.Observe(printer, name, out var why, out var pages);
                progress += pages;
                // A failure on any printer ends the watch at once with its reason.
                if (outcome == PdfPrinter.JobOutcome.Failed) return why ?? "the job was removed";
                // gone is true while any printer's job has not reached Printed. Only when every
                // printer reports Printed does the watch return null.
                gone |= outcome != PdfPrinter.JobOutcome.Printed;
                if (outcome == PdfPrinter.JobOutcome.Attention) attention = printer + ": " + why;
            }
            if (!gone) return null;
            // Progress means more pages than before, or no printer needing attention while one
            // samples as Printing. Either resets the inactivity timer.
            if (progress > seen || (attention == null && printers.Any(p =>
                    SpoolerMonitor.Sample(p) == SpoolerState.Printing)))
                alive = DateTimeOffset.UtcNow;
            seen = Math.Max(seen, progress);
            // PagesDone is capped at the expected total, so extra pages reported by the spooler
            // never show more than Pages.
            SetActive(Active! with { Stage = attention == null ? "Printing" : "Waiting for the printer",
                PagesDone = Math.Min(seen, Active!.Pages) });
            // Problem is raised only when the attention text changes, including a change back to
            // null.
            if (attention != said) { Problem?.Invoke(attention); said = attention; }
        }
        return "Print did not finish within the time limit";
    }

    /// <summary>
    /// Every stage change goes through here, so ActiveChanged sees each update in order.
    /// </summary>
    private void SetActive(ActiveJob? job) { Active = job; ActiveChanged?.Invoke(job); }
    public void ClearActive() => SetActive(null);

    /// <summary>
    /// The same name is used to print, cancel and watch, which ties spooler jobs to a dispatch. For
    /// example, dispatch "d1" gives "Jalviren d1".
    /// </summary>
    private static string DocumentName(string dispatchId) => "Jalviren " + dispatchId;
    /// <summary>
    /// Builds structured log fields. A repeated key makes ToDictionary throw.
    /// </summary>
    internal static Dictionary<string, object?> F(params (string, object?)[] pairs) => pairs.ToDictionary(p => p.Item1, p => p.Item2);

    public void Dispose() => _one.Dispose();
}
