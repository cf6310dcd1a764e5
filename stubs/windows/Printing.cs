// Stand-in for System.Printing (the Windows print spooler's queues and jobs), for the Linux build
// only: the members the connector calls, over the printer files that Spool.cs reads. A queued job
// prints its next page on each Refresh while its printer has no condition that holds it, and
// leaves the queue once every page of every copy is out.
using Jalviren.Stubs.Windows;

namespace System.Printing;

[Flags]
public enum EnumeratedPrintQueueTypes
{
    Local = 64,
    Connections = 16
}

public class PrintSystemException(string message) : SystemException(message);

public sealed record PrintPort(string Name);

public sealed record PrintDriver(string Name);

public sealed class LocalPrintServer : IDisposable
{
    public IEnumerable<PrintQueue> GetPrintQueues(EnumeratedPrintQueueTypes[] types) =>
        Spool.Printers().Select(p => new PrintQueue(p)).ToList();

    public PrintQueue GetPrintQueue(string printerName) =>
        new(Spool.Find(printerName) ?? throw new PrintSystemException($"The printer name is invalid: {printerName}"));

    public static PrintQueue GetDefaultPrintQueue() =>
        new(Spool.Printers().FirstOrDefault(p => p.Default)
            ?? throw new PrintSystemException("There is no default printer."));

    public void Dispose() { }
}

public sealed class PrintQueue : IDisposable
{
    private StubPrinter _printer;
    private IReadOnlyList<StubJob> _jobs;

    internal PrintQueue(StubPrinter printer)
    {
        _printer = printer;
        _jobs = Spool.Jobs(printer);
    }

    public string Name => _printer.Name;
    public PrintPort? QueuePort => _printer.Port is { } port ? new(port) : null;
    public PrintDriver? QueueDriver => _printer.Driver is { } driver ? new(driver) : null;

    public bool IsOutOfPaper => _printer.Has("out_of_paper");
    public bool IsPaperJammed => _printer.Has("paper_jam");
    public bool IsDoorOpened => _printer.Has("door_open");
    public bool IsTonerLow => _printer.Has("toner_low");
    public bool HasPaperProblem => _printer.Has("paper_problem");
    public bool IsInError => _printer.Has("error");
    public bool IsOffline => _printer.Has("offline");
    public bool IsNotAvailable => _printer.Has("not_available");
    public bool IsPaused => _printer.Has("paused");
    public bool NeedUserIntervention => _printer.Has("user_intervention");

    /// <summary>A printer with jobs in its queue reads as printing.</summary>
    public bool IsPrinting => _jobs.Count > 0;
    public bool IsBusy => false;
    public bool IsProcessing => false;
    public int NumberOfJobs => _jobs.Count;

    public void Refresh()
    {
        _printer = Spool.Find(_printer.Name) ?? throw new PrintSystemException($"The printer {_printer.Name} is gone.");
        _jobs = Spool.Jobs(_printer);
    }

    public IEnumerable<PrintSystemJobInfo> GetPrintJobInfoCollection() =>
        _jobs.Select(j => new PrintSystemJobInfo(_printer.Name, j)).ToList();

    public void Dispose() { }
}

public sealed class PrintSystemJobInfo
{
    private readonly string _printerName;
    private StubJob _job;
    private StubPrinter? _printer;
    private bool _printed;
    private bool _deleted;

    internal PrintSystemJobInfo(string printerName, StubJob job)
    {
        _printerName = printerName;
        _job = job;
        _printer = Spool.Find(printerName);
    }

    public string Name => _job.Name;
    public int JobIdentifier => _job.Id;
    public int NumberOfPagesPrinted => _job.Printed;
    public bool IsPrinted => _printed;
    public bool IsCompleted => _printed;
    public bool IsDeleted => _deleted;
    public bool IsDeleting => false;

    // While the job waits, it shows what holds its printer.
    public bool IsBlocked => Waiting && _printer!.Stopped;
    public bool IsPaperOut => Waiting && _printer!.Has("out_of_paper");
    public bool IsOffline => Waiting && _printer!.Has("offline");
    public bool IsInError => Waiting && _printer!.Has("error");
    public bool IsPaused => Waiting && _printer!.Has("paused");
    public bool IsUserInterventionRequired => Waiting && _printer!.Has("user_intervention");
    private bool Waiting => !_printed && !_deleted && _printer is not null;

    /// <summary>Reads the job again and, while nothing holds its printer, prints its next page.</summary>
    public void Refresh()
    {
        if (!Waiting) return;
        _printer = Spool.Find(_printerName);
        if (Spool.Read(_job.File) is not { } job)
        {
            // Taken out of the queue by someone else.
            _deleted = true;
            return;
        }
        _job = job;
        if (_printer is null || _printer.Stopped) return;
        _job.Printed++;
        if (_job.Printed >= _job.Pages * _job.Copies)
        {
            _printed = true;
            Spool.Remove(_job);
        }
        else Spool.Write(_job);
    }

    public void Cancel()
    {
        if (_printed) return;
        Spool.Remove(_job);
        _deleted = true;
    }
}
