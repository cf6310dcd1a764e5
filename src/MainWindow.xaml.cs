/*
 * Shows the connector's state in a window and lets the user pick printers, send test pages, print
 * queued orders and unlink this PC. The constructor subscribes to ConnectorService.StatusChanged,
 * and each update is queued onto the window's dispatcher, where Render redraws every panel from
 * one ConnectorStatus. The printer pickers are filled from SpoolerMonitor.ListPrinters while the
 * shared _filling flag is set, so the selection handlers don't send those programmatic selections
 * back to the service. Closing the window only hides it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Jalviren.Connector.Printing;
using Jalviren.Connector.Services;
using Jalviren.Connector.Setup;

namespace Jalviren.Connector;

public partial class MainWindow : Window
{
    /// <summary>
    /// Placeholder entry at the top of the colour picker: choosing it sends null to
    /// SetColourPrinter, and a null ColourPrinterName selects it.
    /// </summary>
    private const string SamePrinter = "Same printer";
    private readonly ConnectorService _service;
    /// <summary>
    /// True while code replaces a picker's items or selection; MainPrinter_Changed and
    /// ColourPrinter_Changed return early then, so refilling never calls SetPrinter or
    /// SetColourPrinter.
    /// </summary>
    private bool _filling;

    public MainWindow(ConnectorService service)
    {
        InitializeComponent();
        _service = service;
        Wordmark.Source = Brand.Wordmark();
        VersionText.Text = Installation.Version;
        AutoStart.IsChecked = Installation.StartsWithWindows;
        FillPrinters();
        // BeginInvoke queues Render on the window's dispatcher, so controls are touched on the UI
        // thread whichever thread raises the event; the direct Render below draws the state
        // already held before any change arrives.
        _service.StatusChanged += (_, status) =>
            Dispatcher.BeginInvoke(() => Render(status));
        Render(service.Status);
    }

    /// <summary>Fills the printer pickers from the given status and renders it.</summary>
    internal void Show(ConnectorStatus status)
    {
        // Unlike FillPrinters this does not query the spooler: the main picker gets an empty list,
        // so it ends up holding only the saved printer name.
        _filling = true;
        Fill(MainPrinter, [], status.PrinterName);
        Fill(ColourPrinter, new[] { SamePrinter }, status.ColourPrinterName ?? SamePrinter);
        _filling = false;
        Render(status);
    }

    internal void OpenSettings() => SettingsPanel.Visibility = Visibility.Visible;

    private void FillPrinters()
    {
        _filling = true;
        try
        {
            var printers = SpoolerMonitor.ListPrinters();
            var current = _service.Status;
            Fill(MainPrinter, printers, current.PrinterName);
            Fill(ColourPrinter, [SamePrinter, .. printers], current.ColourPrinterName ?? SamePrinter);
        }
        finally
        {
            _filling = false;
        }
    }

    private static void Fill(
        ComboBox box, IReadOnlyList<string> names, string? selected)
    {
        // A selection missing from the list is appended so it still shows as chosen, e.g. names
        // ["A","B"] with selected "C" gives ["A","B","C"]; a null selection leaves the list as is
        // and nothing selected.
        var items = selected is not null && !names.Contains(selected)
            ? names.Concat([selected]).ToList()
            : (IReadOnlyList<string>)names;
        box.ItemsSource = items;
        box.SelectedItem = selected;
    }

    private void Render(ConnectorStatus s)
    {
        var paired = s.Phase == ConnectorPhase.Paired;
        PairingPanel.Visibility = paired ? Visibility.Collapsed : Visibility.Visible;
        PairedPanel.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;
        UnlinkButton.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;

        // A code of exactly Constants.PairCodeLength characters shows as its first four
        // characters, a space, then the rest; null or any other length shows the placeholder dots.
        PairingCodeText.Text = s.PairingCode is { Length: Constants.PairCodeLength } code
            ? $"{code[..4]} {code[4..]}"
            : "····  ····";
        // With no expiry the line shows LastError instead, or "Connecting…" when there is none.
        PairingExpiryText.Text = s.PairingExpiresAt is { } at
            ? $"Until {at.ToLocalTime():t}"
            : s.LastError ?? "Connecting…";
        PairArt.State = s.PairingCode is not null ? ArtState.Setup : ArtState.Ready;

        (string title, string detail, ArtState art) = !s.Online
            ? ("Reconnecting", "Check the internet", ArtState.Off)
            : s.Active is { } active
                ? (active.Stage == "Waiting for the printer" ? "Waiting for the printer" : $"Printing {active.ShortId}",
                    Pages(active),
                    active.Stage == "Waiting for the printer" ? ArtState.Attention : ArtState.Printing)
                : s.PrinterProblem is { } trouble
                    ? (trouble, s.PrinterName ?? string.Empty, ArtState.Attention)
                    : s.Mode == "Paused"
                        ? ("Paused", "Not taking orders", ArtState.Off)
                        : s.Mode == "Assisted"
                        ? ("Ready", "Press Print on an order", ArtState.Ready)
                        : ("Ready", "Orders print by themselves", ArtState.Ready);
        // The tuple above takes the first case that matches, in order: offline, an active job, a
        // printer problem (the problem is the title and the printer name the detail), Paused,
        // Assisted, then any other mode.
        StatusText.Text = title;
        DetailText.Text = detail;
        // An empty detail, such as a problem with no printer name or a job with zero pages, hides
        // the line.
        DetailText.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        Art.State = art;

        // Shown only for an active job with a positive page count; when hidden, the bar keeps its
        // old values.
        Progress.Visibility = s.Active is { Pages: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        if (s.Active is { Pages: > 0 } progressing)
        {
            // Stays indeterminate until the first page is done, but only when system client-area
            // animation is on; otherwise it sits at zero.
            Progress.IsIndeterminate =
                progressing.PagesDone == 0 && SystemParameters.ClientAreaAnimation;
            Progress.Maximum = progressing.Pages;
            Progress.Value = progressing.PagesDone;
        }

        var problem = s.LastError ?? s.Notice;
        // LastError takes precedence over Notice; the box stays hidden while offline, even if a
        // problem is set.
        ProblemBox.Visibility = problem is not null && s.Online
            ? Visibility.Visible : Visibility.Collapsed;
        ProblemText.Text = problem ?? string.Empty;

        QueueTitle.Text = s.Queue.Count switch
        {
            0 => "NO ORDERS WAITING",
            1 => "1 ORDER WAITING",
            var n => $"{n} ORDERS WAITING",
        };
        // The detail reads like "3 pages · counter" for pay_at_shop or "1 page · paid" plus the
        // local short time once payment is captured. The Print button shows only with no active
        // job, and either Assisted mode or a pay-at-shop order with a non-blank
        // ManualPrintAuthorizedBy.
        QueueList.ItemsSource = s.Queue.Select(q =>
            new QueueRow(
                q.OrderId,
                q.ShortId,
                $"{q.PagesBilled} page{(q.PagesBilled == 1 ? string.Empty : "s")}" +
                (q.PaymentMethod == "pay_at_shop" ? " · counter"
                    : q.PaymentCapturedAt is { } paid
                        ? $" · paid {paid.ToLocalTime():t}"
                        : string.Empty),
                (s.Mode == "Assisted" ||
                    (q.PaymentMethod == "pay_at_shop" &&
                        !string.IsNullOrWhiteSpace(q.ManualPrintAuthorizedBy)))
                    && s.Active is null
                    ? Visibility.Visible : Visibility.Collapsed,
                "Print " + q.ShortId)).ToList();

        Dot(MainDot, MainLabel, "Black & white", s.PrinterProblem);
        // With no separate colour printer, colour jobs go to the main printer, so its problem is
        // shown here.
        Dot(ColourDot, ColourLabel, "Colour",
            s.ColourPrinterName is null ? s.PrinterProblem : s.ColourPrinterProblem);

        ShopText.Text = s.ShopName ?? "Not linked";
        // Long local time, followed by " · slow" while the push connection is down.
        HeartbeatText.Text = s.LastHeartbeatAt is { } beat
            ? beat.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture)
                + (s.PushConnected ? string.Empty : " · slow")
            : "Not yet";
    }

    /// <summary>
    /// Checked in order: Downloading first, then zero pages gives an empty detail, then "2 of 5
    /// pages" once progress starts, else "5 pages" or "1 page".
    /// </summary>
    private static string Pages(ActiveJob a) => a.Stage == "Downloading"
        ? "Getting the files" :
        a.Pages == 0 ? string.Empty :
        a.PagesDone > 0 ? $"{a.PagesDone} of {a.Pages} pages"
        : $"{a.Pages} page{(a.Pages == 1 ? string.Empty : "s")}";

    private void Dot(Ellipse dot, TextBlock label, string name, string? problem)
    {
        // FindResource throws if the "Good" or "Warn" brush can't be found in the resources.
        dot.Fill = (System.Windows.Media.Brush)FindResource(
            problem is null ? "Good" : "Warn");
        label.Text = problem is null ? name : $"{name}: {problem}";
    }

    // ----- handlers -------------------------------------------------------

    private void Printers_Opened(object sender, EventArgs e)
    {
        // Reflect what the spooler knows right now; the list can change while open.
        var box = (ComboBox)sender;
        // The current choice is read before the items are replaced, so Fill can restore it even if
        // the spooler no longer lists it.
        var selected = box.SelectedItem as string;
        _filling = true;
        try
        {
            var printers = SpoolerMonitor.ListPrinters();
            Fill(box, box == ColourPrinter ? [SamePrinter, .. printers] : printers, selected);
        }
        finally
        {
            _filling = false;
        }
    }

    private void MainPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic refills and a cleared selection.
        if (_filling || MainPrinter.SelectedItem is not string name)
            return;
        _service.SetPrinter(name);
    }

    private void ColourPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_filling || ColourPrinter.SelectedItem is not string name)
            return;
        _service.SetColourPrinter(name == SamePrinter ? null : name);
    }

    private void TestMain_Click(object sender, RoutedEventArgs e) =>
        Test(_service.Status.PrinterName, colour: false);

    /// <summary>
    /// When no separate colour printer is set, the colour test goes to the main printer.
    /// </summary>
    private void TestColour_Click(object sender, RoutedEventArgs e) =>
        Test(_service.Status.ColourPrinterName ?? _service.Status.PrinterName, colour: true);

    private void Test(string? printer, bool colour)
    {
        TestText.Visibility = Visibility.Visible;
        if (printer is null)
        {
            TestText.Text = "Choose a printer first";
            return;
        }

        TestText.Text = "Sending a test page…";
        // Read on the UI thread before the work moves to the thread pool.
        var shop = _service.Status.ShopName ?? string.Empty;
        // Printing runs off the UI thread so the window stays responsive; the result is posted
        // back through the dispatcher.
        _ = Task.Run(() =>
        {
            string result;
            try
            {
                PdfPrinter.PrintTestPage(printer, colour, shop);
                result = "Sent. Check that all four sides of the frame are visible.";
            }
            catch (Exception error) when (error is InvalidOperationException
                or System.ComponentModel.Win32Exception or System.Drawing.Printing.InvalidPrinterException)
            {
                // Spooler and printer errors get a fixed message; any other exception shows its
                // own message.
                result = "The printer did not accept the page.";
            }
            catch (Exception error)
            {
                // Any other failure still ends the wait, or the line would keep saying "Sending".
                result = error.Message;
            }
            Dispatcher.BeginInvoke(() => TestText.Text = result);
        });
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the sender is a Button whose Tag is a string, which is passed as the
        // order id.
        if (sender is Button { Tag: string id })
            _service.PrintOrder(id);
    }

    /// <summary>
    /// Toggles the panel, whereas OpenSettings only ever shows it.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e) =>
        SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// An indeterminate (null) check state counts as off.
    /// </summary>
    private void AutoStart_Click(object sender, RoutedEventArgs e) =>
        Installation.StartsWithWindows = AutoStart.IsChecked == true;

    private void Unlink_Click(object sender, RoutedEventArgs e)
    {
        var ok = MessageBox.Show(this,
            "Unlink this PC? Online orders stop until it is linked again.", "Jalviren",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!ok)
            return;
        // The panel is hidden before Unlink, so it isn't left open on the unpaired view.
        SettingsPanel.Visibility = Visibility.Collapsed;
        _service.Unlink();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The window closing must never stop the connector.
        e.Cancel = true;
        // Cancelling keeps this instance alive, so later Show and OpenSettings calls reuse it with
        // its subscription and pickers still in place.
        Hide();
    }

    /// <summary>Orders waiting for assisted printing, with the details the tile needs.</summary>
    public sealed record QueueRow(
        string OrderId,
        string Title,
        string Detail,
        Visibility Button,
        string ButtonName);
}
