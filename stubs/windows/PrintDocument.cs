// Stand-in for System.Drawing.Printing, for the Linux build only: the members the connector calls.
// PrintDocument.Print raises QueryPageSettings and PrintPage for each page and draws the pages into
// a PDF. With PrintToFile that PDF is written to PrintFileName; otherwise it is queued, as a job
// under the document's name with its pages and copies, on the printer that Spool.cs describes.
using Jalviren.Stubs.Windows;
using SkiaSharp;

namespace System.Drawing.Printing;

public enum PaperKind
{
    Custom = 0,
    Letter = 1,
    Legal = 5,
    A3 = 8,
    A4 = 9,
    A5 = 11
}

public enum Duplex
{
    Simplex = 1,
    Vertical = 2
}

public sealed class PaperSize(string name, PaperKind kind, int width, int height)
{
    public string PaperName { get; } = name;
    public PaperKind Kind { get; } = kind;
    /// <summary>In hundredths of an inch, as Height.</summary>
    public int Width { get; } = width;
    public int Height { get; } = height;
}

public sealed class Margins(int left, int right, int top, int bottom)
{
    public int Left { get; } = left;
    public int Right { get; } = right;
    public int Top { get; } = top;
    public int Bottom { get; } = bottom;
}

public abstract class PrintController;

/// <summary>Prints without a progress dialog; here there is never one.</summary>
public class StandardPrintController : PrintController;

public sealed class PrinterSettings
{
    public string PrinterName { get; set; } = "";
    public bool PrintToFile { get; set; }
    public string? PrintFileName { get; set; }
    public short Copies { get; set; } = 1;
    public bool Collate { get; set; }
    public Duplex Duplex { get; set; } = Duplex.Simplex;

    // Read from the printer's file on each look, as the driver is asked each time.
    internal StubPrinter? Printer => Spool.Find(PrinterName);
    public bool IsValid => Printer is not null;
    public bool SupportsColor => Printer?.Colour ?? false;
    public bool CanDuplex => Printer?.Duplex ?? false;
    public int MaximumCopies => Printer?.MaximumCopies ?? 1;
    public IReadOnlyList<PaperSize> PaperSizes => Printer?.PaperSizes() ?? [];
}

public sealed class PageSettings(PrinterSettings printer)
{
    public bool Color { get; set; }
    public bool Landscape { get; set; }
    public Margins Margins { get; set; } = new(100, 100, 100, 100);
    public PaperSize? PaperSize { get; set; }
    public float HardMarginX => printer.Printer?.HardMarginX ?? 0;
    public float HardMarginY => printer.Printer?.HardMarginY ?? 0;

    internal PageSettings Clone() => (PageSettings)MemberwiseClone();
}

public sealed class QueryPageSettingsEventArgs(PageSettings pageSettings) : EventArgs
{
    public PageSettings PageSettings { get; } = pageSettings;
}

public sealed class PrintPageEventArgs(Graphics graphics, Rectangle pageBounds, PageSettings pageSettings) : EventArgs
{
    public Graphics? Graphics { get; } = graphics;
    public Rectangle PageBounds { get; } = pageBounds;
    public PageSettings? PageSettings { get; } = pageSettings;
    public bool HasMorePages { get; set; }
}

public sealed class PrintDocument : IDisposable
{
    public PrintDocument() => DefaultPageSettings = new PageSettings(PrinterSettings);

    public PrinterSettings PrinterSettings { get; } = new();
    public PageSettings DefaultPageSettings { get; }
    /// <summary>
    /// This stub's Print never reads the controller, so it draws the same way whatever is set here.
    /// </summary>
    public PrintController? PrintController { get; set; }
    public string DocumentName { get; set; } = "document";

    public event EventHandler<QueryPageSettingsEventArgs>? QueryPageSettings;
    public event EventHandler<PrintPageEventArgs>? PrintPage;

    public void Print()
    {
        // A printer that can't be found throws InvalidOperationException in this stub, where the
        // real Print throws InvalidPrinterException.
        var printer = PrinterSettings.Printer
            ?? throw new InvalidOperationException($"Settings to access printer '{PrinterSettings.PrinterName}' are not valid.");
        using var pdf = new MemoryStream();
        var pages = 0;
        using (var document = SKDocument.CreatePdf(pdf))
        {
            bool more;
            do
            {
                var settings = DefaultPageSettings.Clone();
                QueryPageSettings?.Invoke(this, new QueryPageSettingsEventArgs(settings));
                var paper = settings.PaperSize ?? PrinterSettings.PaperSizes[0];
                var (width, height) = settings.Landscape ? (paper.Height, paper.Width) : (paper.Width, paper.Height);
                var canvas = document.BeginPage(width * 0.72f, height * 0.72f);
                var page = new PrintPageEventArgs(new Graphics(canvas, settings.HardMarginX, settings.HardMarginY),
                    new Rectangle(0, 0, width, height), settings);
                PrintPage?.Invoke(this, page);
                document.EndPage();
                pages++;
                more = page.HasMorePages;
            } while (more);
            document.Close();
        }

        if (PrinterSettings.PrintToFile) File.WriteAllBytes(PrinterSettings.PrintFileName!, pdf.ToArray());
        else Spool.Submit(printer, DocumentName, pages, PrinterSettings.Copies, pdf.ToArray());
    }

    public void Dispose() { }
}
