/*
 * Runs the connector as a tray application. Start-up first handles the uninstall and install
 * paths, then takes a single-instance lock, loads local state and stops if the endpoint is
 * reported bad, and only then starts a ConnectorService. Each status change the service raises is
 * queued onto the UI dispatcher. There OnStatus turns it into tray text, a coloured dot from
 * TrayIcons and a keep-awake setting, and Announce compares the queue with the previous one to
 * raise balloons. On exit, keep-awake is cleared and the service, tray icon and instance lock are
 * disposed. Brand supplies the dark or light wordmark used by the windows.
 */
using System.Drawing;
using Jalviren.Connector.Config;
using Jalviren.Connector.Api;
using MessageBox = System.Windows.MessageBox;
using Jalviren.Connector.Logging;
using Jalviren.Connector.Printing;
using Jalviren.Connector.Services;
using Jalviren.Connector.Setup;
using WinForms = System.Windows.Forms;

namespace Jalviren.Connector;

/// <summary>
/// The connector lives in the tray: one icon that says how it's doing, and a
/// small window with the queue. Exit asks first, since it takes the shop's
/// ordering offline.
/// </summary>
public partial class App : System.Windows.Application
{
    private WinForms.NotifyIcon? _tray;
    private ConnectorService? _service;
    private MainWindow? _window;
    private readonly SingleInstance _instance = new();

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // With explicit shutdown, closing the main window leaves the process and its tray icon
        // running. Every early return below calls Shutdown itself.
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        var log = StructuredLogger.Default;

        // UI exceptions are logged under a fresh id and marked handled, so the tray app keeps
        // running instead of closing.
        DispatcherUnhandledException += (_, x) =>
        {
            log.Error(Guid.NewGuid().ToString(), "app.ui_exception", Actor.Connector,
                new Dictionary<string, object?> { ["error"] = x.Exception.ToString() });
            x.Handled = true;
        };
        // Non-UI crashes cannot be stopped at this point; they are only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, x) =>
            log.Error(Guid.NewGuid().ToString(), "app.crash", Actor.Connector,
                new Dictionary<string, object?> { ["error"] = x.ExceptionObject.ToString() });
        // Faulted tasks nobody awaited are marked observed and dropped without being logged.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, x) => x.SetObserved();

        // Both setup paths run before the single-instance lock is taken, and each calls CloseOther
        // on the running copy itself.
        if (e.Args.Contains("--uninstall")) { Uninstall(); return; }
        if (Installation.ShouldOfferInstall) { OfferInstall(); return; }

        // Waits up to 3 seconds for the lock. If another copy keeps it, that copy is asked to show
        // itself and this one exits.
        if (!_instance.TryTake(TimeSpan.FromSeconds(3)))
        {
            _instance.ShowOther();
            Shutdown();
            return;
        }
        log.Info(Guid.NewGuid().ToString(), "service.started", Actor.Connector);

        var state = LocalState.Load();
        // A reported endpoint problem ends start-up with exit code 3, before any service or tray
        // icon exists.
        if (state.EndpointProblem is { } problem)
        {
            log.Error(Guid.NewGuid().ToString(), "config.endpoint_insecure", Actor.Connector);
            MessageBox.Show(problem + "\n\nInstall Jalviren again.", "Jalviren",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(3);
            return;
        }
        PdfPrinter.TestOutputFolder = state.TestOutputFolder;
        _service = new ConnectorService(state, log);
        // Status updates are queued onto the dispatcher, so tray and window changes happen on the
        // UI thread.
        _service.StatusChanged += (_, status) => Dispatcher.BeginInvoke(() => OnStatus(status));

        // The dot is grey only until the OnStatus call below applies the real state.
        _tray = new WinForms.NotifyIcon { Visible = true, Text = "Jalviren", Icon = TrayIcons.Dot(Color.Gray), ContextMenuStrip = BuildMenu() };
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.BalloonTipClicked += (_, _) => ShowWindow();

        _window = new MainWindow(_service);
        OnStatus(_service.Status);

        // The show and shut-down callbacks are queued onto the dispatcher, the same way status
        // updates are.
        _instance.Listen(
            () => Dispatcher.BeginInvoke(ShowWindow),
            () => Dispatcher.BeginInvoke(() => Shutdown()));

        // The service starts only after the tray, window and status handler are in place, so its
        // first events have somewhere to go.
        _service.Start();
        // Started with Windows, a linked connector stays in the tray.
        if (!e.Args.Contains("--background") || state.ReadToken() is null)
            ShowWindow();
    }

    private void OfferInstall()
    {
        // Install runs only when the dialog returns true. A refused dialog, or a caught IO, access
        // or invalid-operation failure, still ends in Shutdown.
        if (new InstallWindow().ShowDialog() == true)
            try
            {
                // The running copy is closed before Install, which matches the error text asking
                // the user to close Jalviren.
                _instance.CloseOther();
                Installation.Install();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                MessageBox.Show("Jalviren could not be installed. Close Jalviren if it is open, then run this again.",
                    "Jalviren", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        Shutdown();
    }

    private void Uninstall()
    {
        if (MessageBox.Show("Remove Jalviren from this PC? Online orders will stop.", "Jalviren",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
        {
            _instance.CloseOther();
            // Waits 1.5 seconds between closing the running copy and removing the installation.
            System.Threading.Thread.Sleep(1500);
            Installation.Uninstall(true);
        }
        Shutdown();
    }

    private WinForms.ContextMenuStrip BuildMenu()
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) =>
        {
            if (MessageBox.Show("Close Jalviren? This shop goes offline until it is opened again.", "Jalviren",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
                Shutdown();
        });
        return menu;
    }

    private void ShowWindow()
    {
        // On the setup paths the window is never built, so a show request does nothing.
        if (_window is null) return;
        _window.Show();
        // Restores a minimised window before activating it.
        _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// _known holds the order ids from the previous status, compared ordinally. _firstQueue stays
    /// true until a paired status with a heartbeat arrives, and while it is true no balloons are
    /// shown.
    /// </summary>
    private HashSet<string> _known = [];
    private string? _lastProblem;
    private bool _firstQueue = true;

    private void OnStatus(ConnectorStatus s)
    {
        if (_tray is null) return;
        // Arms are tried from top to bottom. Being offline outranks a printer problem, which
        // outranks an active print, which outranks paused mode. A paired connector with none of
        // these is ready.
        var (text, color) = s.Phase switch
        {
            ConnectorPhase.Pairing => ("Jalviren: enter the code in the app", Color.Goldenrod),
            ConnectorPhase.Paired when !s.Online => ("Jalviren: reconnecting", Color.OrangeRed),
            ConnectorPhase.Paired when s.PrinterProblem is { } problem => ("Jalviren: " + problem, Color.OrangeRed),
            ConnectorPhase.Paired when s.Active is { } o => ("Jalviren: printing " + o.ShortId, Color.Goldenrod),
            ConnectorPhase.Paired when s.Mode == "Paused" => ("Jalviren: paused", Color.Gray),
            ConnectorPhase.Paired => ("Jalviren: ready", Color.SeaGreen),
            _ => ("Jalviren: not linked", Color.Gray),
        };
        // Long text is cut to 63 characters, for example "Jalviren: " plus at most 53 characters
        // of a printer problem.
        _tray.Text = text.Length <= 63 ? text : text[..63];
        _tray.Icon = TrayIcons.Dot(color);
        // Keep-awake is on only while paired and not paused.
        KeepAwake.Set(s.Phase == ConnectorPhase.Paired && s.Mode != "Paused");

        Announce(s);
    }

    private void Announce(ConnectorStatus s)
    {
        // Example: previous ids {A, B} and a queue of B, C give news [C] and a new _known of {B,
        // C}. A removed order is simply forgotten.
        var seen = s.Queue.Select(q => q.OrderId).ToHashSet(StringComparer.Ordinal);
        var news = s.Queue.Where(q => !_known.Contains(q.OrderId)).ToList();

        // Announcing what was already queued at start-up would be a lie to the
        // shopkeeper about what is new.
        if (!_firstQueue && news.Count > 0 && _window is not { IsActive: true })
            Balloon(news.Count == 1 ? $"New order {news[0].ShortId}" : $"{news.Count} new orders",
                news.Count == 1 ? $"{news[0].PagesBilled} page{(news[0].PagesBilled == 1 ? "" : "s")}" : "Open Jalviren to see them",
                WinForms.ToolTipIcon.Info);
        // This runs after the balloon check, so the queue in the first status with a heartbeat
        // counts as already known, not new.
        if (s.Phase == ConnectorPhase.Paired && s.LastHeartbeatAt is not null) _firstQueue = false;
        _known = seen;

        // A problem should interrupt the shop once, not on every refresh.
        // Report it when it changes.
        var problem = s.Phase == ConnectorPhase.Paired ? s.PrinterProblem ?? (s.Active is null ? null : s.LastError) : null;
        // The problem is the printer problem, otherwise the last error but only while an order is
        // active, and null when not paired. Once it drops back to null, the same text can be
        // announced again later.
        if (problem is not null && problem != _lastProblem && _window is not { IsActive: true } && !_firstQueue)
            Balloon("Jalviren needs you", problem, WinForms.ToolTipIcon.Warning);
        _lastProblem = problem;
    }

    /// <summary>
    /// The balloon is asked to stay for 6000 ms, and nothing is shown when there is no tray.
    /// </summary>
    private void Balloon(string title, string text, WinForms.ToolTipIcon icon)
        => _tray?.ShowBalloonTip(6000, title, text, icon);

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Keep-awake is cleared first, before the service and tray are disposed.
        KeepAwake.Set(false);
        _service?.Dispose();
        if (_tray is not null) { _tray.Visible = false; _tray.Dispose(); }
        _instance.Dispose();
        base.OnExit(e);
    }
}

/// <summary>Small filled dots in the system tray.</summary>
internal static class TrayIcons
{
    /// <summary>
    /// Holds one icon per colour, built on first use and then reused. There is no lock; the callers
    /// here reach it from the UI thread.
    /// </summary>
    private static readonly Dictionary<Color, Icon> Cache = [];

    public static Icon Dot(Color color)
    {
        if (Cache.TryGetValue(color, out var cached)) return cached;
        using var bmp = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bmp))
        {
            // A gradient ring, drawn rather than borrowed. The dot inside it says
            // how the connector is doing, which is the whole point of an icon here.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            // The 24 px circle at 4,4 is drawn with a 6 px pen, so it spans 1 to 31 px of the 32
            // px bitmap. Its inner edge at 7 to 25 px leaves a 3 px gap around the 12 px dot at
            // 10,10.
            using (var stroke = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, 32, 32),
                Color.FromArgb(0x1E, 0x7B, 0xFF), Color.FromArgb(0xC0, 0x5C, 0xF5), 45f))
            using (var pen = new Pen(stroke, 6f))
            {
                g.DrawEllipse(pen, 4, 4, 24, 24);
                using var brush = new SolidBrush(color);
                g.FillEllipse(brush, 10, 10, 12, 12);
            }
        }
        // The bitmap is disposed after this, but the icon made from its handle is kept in the
        // cache.
        var icon = Icon.FromHandle(bmp.GetHicon());
        Cache[color] = icon;
        return icon;
    }
}

/// <summary>
/// Picks the wordmark variant from ForceDark when it is set, otherwise from the current user's
/// Windows app theme setting.
/// </summary>
internal static class Brand
{
    /// <summary>Overrides the system setting when set.</summary>
    internal static bool? ForceDark { get; set; }
    public static bool IsDark
    {
        get
        {
            if (ForceDark is { } f) return f;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark only when AppsUseLightTheme is the integer 0. A missing key or value means
            // light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
    }

    /// <summary>
    /// Builds a new image on each call, from the resource that matches IsDark at that moment.
    /// </summary>
    public static System.Windows.Media.ImageSource Wordmark() => new System.Windows.Media.Imaging.BitmapImage(new Uri(
        "pack://application:,,,/Jalviren.Connector;component/Assets/wordmark-" + (IsDark ? "dark" : "light") + ".png"));
}
