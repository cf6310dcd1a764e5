namespace Jalviren.Connector.Setup;

/// <summary>One running copy, so opening it again shows the one that is there rather than starting
/// a second printer — two of those would race for the same print jobs.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex = new(false, @"Local\Jalviren.Connector.SingleInstance");
    private readonly EventWaitHandle _show = new(false, EventResetMode.AutoReset, @"Local\Jalviren.Connector.Show");

    // What `--uninstall` uses to get rid of the copy that is already running.
    private readonly EventWaitHandle _quit = new(false, EventResetMode.AutoReset, @"Local\Jalviren.Connector.Quit");

    private bool _mine;

    /// <summary>False when another copy is already running.</summary>
    public bool TryTake(TimeSpan wait)
    {
        // The names are session-local, so this catches another copy in the same session and not
        // other users' sessions on a shared machine.
        try { _mine = _mutex.WaitOne(wait); } catch (AbandonedMutexException) { _mine = true; }
        // Clears a quit signal left over from an earlier uninstall so the new owner does not exit
        // at once.
        if (_mine) _quit.Reset();
        return _mine;
    }

    public void ShowOther() => _show.Set();

    /// <summary>Used by a `--uninstall` that ran from one copy while another is open, so the running
    /// copy quits before its files are removed.</summary>
    public void CloseOther() => _quit.Set();

    public void Listen(Action show, Action quit)
    {
        ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => show(), null, -1, false);
        // The quit wait fires once and unregisters; the show wait keeps firing for every later
        // launch.
        ThreadPool.RegisterWaitForSingleObject(_quit, (_, _) => quit(), null, -1, true);
    }

    public void Dispose()
    {
        // Only the owner releases, since releasing a mutex not held throws.
        if (_mine) _mutex.ReleaseMutex();
        _mutex.Dispose();
        _show.Dispose();
        _quit.Dispose();
    }
}
