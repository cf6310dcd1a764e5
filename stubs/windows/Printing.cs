// Stand-in for System.Printing (the Windows print spooler's queues and jobs), for the Linux build
// only: the members the connector calls, over the printer files that Spool.cs reads. As a real
// spooler prints whether anybody follows a job or not, each PrintQueue.Refresh prints the next
// page of the printer's first job, after reading the queue, while the printer has no condition
// that holds it. The job leaves the queue once every page of every copy is out; a
// PrintSystemJobInfo.Refresh only reads it again.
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
    public PrintQueueCollection GetPrintQueues(EnumeratedPrintQueueTypes[] types) =>
        new(Spool.Printers().Select(p => new PrintQueue(p)).ToList());

    public PrintQueue GetPrintQueue(string printerName) =>
        new(Spool.Find(printerName) ?? throw new PrintSystemException($"The printer name is invalid: {printerName}"));

    public static PrintQueue GetDefaultPrintQueue() =>
        new(Spool.Printers().FirstOrDefault(p => p.Default)
            ?? throw new PrintSystemException("There is no default printer."));

    public void Dispose() { }
}

public sealed class PrintQueueCollection(List<PrintQueue> queues) : IEnumerable<PrintQueue>, IDisposable
{
    public IEnumerator<PrintQueue> GetEnumerator() => queues.GetEnumerator();
    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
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
        // The look reports the queue as it found it; the printer then moves on by a page.
        if (_jobs.Count > 0) Spool.Advance(_printer, _jobs[0].File);
    }

    public IEnumerable<PrintSystemJobInfo> GetPrintJobInfoCollection() =>
        _jobs.Select(j => new PrintSystemJobInfo(_printer, j)).ToList();

    public void Dispose() { }
}

public sealed class PrintSystemJobInfo
{
    private readonly string _printerName;
    private StubJob _job;
    private StubPrinter? _printer;
    private bool _printed;
    private bool _deleted;

    internal PrintSystemJobInfo(StubPrinter printer, StubJob job)
    {
        _printerName = printer.Name;
        _job = job;
        _printer = printer;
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

    /// <summary>Reads the job again; its pages come out as its printer's queue is looked at.</summary>
    public void Refresh()
    {
        if (!Waiting) return;
        _printer = Spool.Find(_printerName);
        if ((Spool.Read(_job.File) ?? Spool.Read(Spool.Done(_job.File))) is { } job)
        {
            _job = job;
            _printed = job.Done;
        }
        // Taken out of the queue by someone else.
        else _deleted = true;
    }

    public void Cancel()
    {
        if (_printed) return;
        Spool.Remove(_job);
        _deleted = true;
    }
}
