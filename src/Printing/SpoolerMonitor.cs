using System.Printing;

namespace Jalviren.Connector.Printing;

/// <summary>
/// Windows does the printing. This reads it back – which queues exist, what state they are in – and nothing more:
/// no paper, spooling or network code of our own.
/// </summary>
public sealed class SpoolerMonitor
{
    /// <summary>
    /// A print queue that prints nowhere. Never shown for choice, and never read as a fault.
    /// </summary>
    private static bool IsVirtual(PrintQueue queue)
    {
        // Under test a queue exists to be observed, whatever it is called.
        if (PdfPrinter.TestOutputFolder is not null) return false;

        var port = queue.QueuePort?.Name ?? string.Empty;
        var driver = queue.QueueDriver?.Name ?? string.Empty;
        // Ports and drivers are matched by prefix or by substring, ignoring case.
        return port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase) ||
               port.StartsWith("SHRFAX", StringComparison.OrdinalIgnoreCase) ||
               port.StartsWith("nul", StringComparison.OrdinalIgnoreCase) ||
               port.StartsWith("XPSPort", StringComparison.OrdinalIgnoreCase) ||
               driver.Contains("OneNote", StringComparison.OrdinalIgnoreCase) ||
               driver.Contains("Fax", StringComparison.OrdinalIgnoreCase) ||
               driver.Contains("Print To PDF", StringComparison.OrdinalIgnoreCase) ||
               driver.Contains("XPS Document", StringComparison.OrdinalIgnoreCase) ||
               driver.Contains("Virtual Print", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Every usable printer, local or connected, alphabetical. Excludes virtual ones.</summary>
    public static IReadOnlyList<string> ListPrinters()
    {
        using var server = new LocalPrintServer();
        // Both local queues and connected network queues are listed, sorted without regard to
        // case.
        using var queues = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
        var names = queues
            .Where(q => !IsVirtual(q))
            .Select(q => q.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The collection and every queue in it hold spooler handles until disposed.
        foreach (var queue in queues) queue.Dispose();
        return names;
    }

    public static string? DefaultPrinterName()
    {
        try
        {
            using var queue = LocalPrintServer.GetDefaultPrintQueue();
            // A virtual default printer is reported as no default.
            return IsVirtual(queue) ? null : queue.Name;
        }
        catch (PrintSystemException)
        {
            return null;
        }
    }

    /// <summary>
    /// Why Windows will not print now, in words for the person at the printer, or null if it will.
    /// </summary>
    internal static string? Attention(PrintQueue q)
    {
        // Order sets which message wins when several states hold; physical problems come before
        // offline, paused or the generic fault.
        if (q.IsOutOfPaper) return "Add paper";
        if (q.IsPaperJammed) return "Clear the paper jam";
        if (q.IsDoorOpened) return "Close the printer door";
        // Low toner alone is not reported; only low toner together with an error state is.
        if (q.IsTonerLow && q.IsInError) return "Replace the toner";
        if (q.HasPaperProblem) return "Check the paper";
        if (q.IsOffline || q.IsNotAvailable) return "The printer is off or unplugged";
        if (q.IsPaused) return "The printer is paused in Windows";
        if (q.NeedUserIntervention || q.IsInError) return "Check the printer";
        return null;
    }

    /// <summary>
    /// The same check, read by printer name. A printer that is not installed on this PC is reported as such.
    /// </summary>
    public static string? Attention(string printerName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            queue.Refresh();
            return Attention(queue);
        }
        catch (PrintSystemException)
        {
            // Any spooler error while opening the queue is reported as not installed.
            return "The printer is not installed on this PC";
        }
    }

    /// <summary>
    /// The printer Windows has for <paramref name="printerName"/> – whatever driver it has – as "idle", "printing"
    /// or "error". A printer that is not installed on this PC is the printer's fault, so it is reported as an
    /// error rather than thrown: the connector must not die because Windows does not know a printer.
    /// </summary>
    public static SpoolerState Sample(string printerName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            queue.Refresh();
            // Any attention reason counts as an error before busy or queued jobs are looked at.
            if (Attention(queue) is not null) return SpoolerState.Error;
            return queue.IsPrinting || queue.IsBusy || queue.IsProcessing || queue.NumberOfJobs > 0
                ? SpoolerState.Printing
                : SpoolerState.Idle;
        }
        catch (PrintSystemException)
        {
            return SpoolerState.Error;
        }
    }

    /// <summary>
    /// Anything other than Idle or Printing goes out as "error".
    /// </summary>
    public static string ToWire(SpoolerState state) => state switch
    {
        SpoolerState.Idle => "idle",
        SpoolerState.Printing => "printing",
        _ => "error"
    };
}
