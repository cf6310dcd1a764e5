using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Printing;
using System.Runtime.InteropServices;
using PDFtoImage;
using SkiaSharp;

namespace Jalviren.Connector.Printing;

/// <summary>The one place the connector sends a job to a printer.</summary>
public static class PdfPrinter
{
    private static readonly PrintController Silent = new StandardPrintController();

    /// <summary>
    /// If set, every job without an output file of its own is written to a file in this folder instead of being
    /// sent to the printer. For tests.
    /// </summary>
    internal static string? TestOutputFolder { get; set; }

    /// <summary>
    /// Ask the driver for what was asked of it, without printing a page: nothing prints unless this says it will.
    /// Returns a note when the job will still print, but on one side – the printer cannot duplex.
    /// </summary>
    public static string? Check(byte[] pdf, int expectedPages, PrintSpec spec)
    {
        // GetPageCount failing for any reason counts as an unreadable file, so a bad upload
        // becomes a message for the customer rather than a crash.
        int pages;
        try { pages = Conversion.GetPageCount(pdf); }
        catch (Exception) { throw new CannotPrintException("The file could not be opened."); }
        // The page count must match exactly what was paid for; extra pages would print unpaid and
        // missing ones would short the customer.
        if (pages != expectedPages)
            throw new CannotPrintException($"The file has {pages} pages but {expectedPages} were paid for.");

        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = spec.PrinterName;
        if (!document.PrinterSettings.IsValid)
            throw new CannotPrintException($"{spec.PrinterName} is not installed on this PC.");
        if (spec.Colour && !document.PrinterSettings.SupportsColor)
            throw new CannotPrintException($"{spec.PrinterName} cannot print colour.");
        // Paper is checked here by the same matching Print uses, so a job that passes this check
        // does not fail later on paper size.
        if (FindPaper(document.PrinterSettings, spec.PaperSize) is null)
            throw new CannotPrintException($"{spec.PrinterName} does not have {spec.PaperSize} paper.");

        // A missing duplex is the only shortfall that still prints; colour, paper and an unknown
        // printer all stop the job before anything is sent.
        return spec.Duplex && !document.PrinterSettings.CanDuplex
            ? "Printed on one side: this printer cannot print both sides." : null;
    }

    /// <summary>
    /// Send the job, and return its Windows job id.
    ///
    /// This blocks until GDI has accepted the pages as a spool file. From there Windows owns the job: spooling,
    /// paper, toner, paper jams and network loss are its business, watched with
    /// <see cref="SpoolerMonitor"/> and <see cref="Observe"/>.
    /// </summary>
    public static string? Print(byte[] pdf, PrintSpec spec)
    {
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = spec.PrinterName;
        // A driver reporting zero or fewer copies is read as one, so the loop below always moves
        // forward.
        var physicalMaximum = Math.Max(1, document.PrinterSettings.MaximumCopies);
        // A driver takes at most its own maximum of copies per job, so a larger run goes out as several jobs.
        var part = 0;
        // Zero or negative copies still print once.
        var remaining = Math.Max(1, spec.Copies);

        while (remaining > 0)
        {
            // Every part after the first gets its own numbered file name, e.g. "out.pdf", then
            // "out.pdf.1", so later parts do not overwrite the first.
            PrintSpec asked = spec with
            {
                Copies = Math.Min(remaining, physicalMaximum),
                OutputFile = part == 0 || spec.OutputFile is null ? spec.OutputFile : $"{spec.OutputFile}.{part}"
            };
            // 300 DPI matches the resolution ToBitmap stamps on each page, so a page keeps its
            // physical size when drawn.
            var options = new RenderOptions(Dpi: Constants.RenderDpi, Grayscale: !spec.Colour);
            // The PDF is rendered again for every part; pages are produced lazily and each is
            // disposed by PrintPages once drawn.
            using var pages = Conversion.ToImages(pdf, options: options).GetEnumerator();
            PrintPages(asked, () => pages.MoveNext() ? pages.Current : null);
            // With a maximum of 99, 250 copies go out as 99, 99 and 52; the last subtraction takes
            // remaining below zero, which ends the loop.
            remaining -= physicalMaximum;
            part++;
        }

        // The id is of the first job found under this document name, so with several parts or a
        // repeated name it may not be the newest.
        return FindJobId(spec.PrinterName, spec.DocumentName);
    }

    /// <summary>
    /// A sheet of the connector's own: a frame, grey bars, lines of growing width and colour bands, so a printer
    /// can be checked without a customer's job.
    /// </summary>
    public static void PrintTestPage(string printerName, bool colour, string shopName, string? outputFile = null)
    {
        using var page = TestPage.Draw(colour, shopName);
        // The closure hands out the test page once and then null, which makes it a one-page job.
        var once = page;
        PrintPages(new PrintSpec(printerName, "A4", colour, false, 1, "Jalviren test page", outputFile),
            () => { var onward = once; once = null; return onward; });
    }

    private static void PrintPages(PrintSpec spec, Func<SKBitmap?> next)
    {
        using var document = new PrintDocument();
        // The standard controller prints without showing a progress dialog.
        document.PrintController = Silent;
        document.DocumentName = spec.DocumentName;
        document.PrinterSettings.PrinterName = spec.PrinterName;
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException($"Printer '{spec.PrinterName}' is not available.");
        // Under test, jobs go to a file rather than to paper.
        if (TestOutputFolder is { } folder && spec.OutputFile is null)
            spec = spec with { OutputFile = Path.Combine(folder, $"{spec.DocumentName} {Guid.NewGuid():N}.pdf") };

        // With a file name the job is written to disk instead of being sent to the printer.
        if (spec.OutputFile is not null)
        {
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = spec.OutputFile;
        }
        // PrinterSettings.Copies is a short; larger counts are clamped to its range, though Print
        // already splits them by the driver maximum.
        document.PrinterSettings.Copies = (short)Math.Clamp(spec.Copies, 1, short.MaxValue);
        // Collated copies come out as whole sets of the document rather than grouped by page.
        document.PrinterSettings.Collate = true;
        document.PrinterSettings.Duplex = spec.Duplex && document.PrinterSettings.CanDuplex ? Duplex.Vertical : Duplex.Simplex;
        document.DefaultPageSettings.Color = spec.Colour && document.PrinterSettings.SupportsColor;
        // Margins are zero because the transform in PrintPage moves drawing to the physical sheet
        // edge.
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        document.DefaultPageSettings.PaperSize = FindPaper(document.PrinterSettings, spec.PaperSize)
            ?? throw new InvalidOperationException($"Printer '{spec.PrinterName}' does not have {spec.PaperSize} paper.");

        // The page in hand is released whatever happens, also when printing fails.
        var current = next() ?? throw new InvalidOperationException("The file has no pages.");
        // Collate is set before the event handlers are attached, and PaperSize last, after colour
        // and duplex, so the driver has every setting before Print starts.
        SKBitmap? ahead = null;
        try
        {
            // Orientation follows each page's own shape, so a wide page prints landscape.
            document.QueryPageSettings += (_, e) => e.PageSettings.Landscape = current.Width > current.Height;
            document.PrintPage += (_, e) =>
            {
                // Pages are taken one at a time: each is turned into GDI, drawn, and released before the next
                // is asked for.
                using (var image = ToBitmap(current))
                {
                    // Graphics starts at the printable area; shifting back by the hard margins
                    // makes PageBounds line up with the real sheet.
                    e.Graphics!.TranslateTransform(-e.PageSettings!.HardMarginX, -e.PageSettings.HardMarginY);
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.DrawImage(image, FitCentered(image.Size, e.PageBounds));
                }
                current.Dispose();
                // The next page is fetched only after the current one is released, so at most one
                // rendered page is held at a time.
                ahead = next();
                e.HasMorePages = ahead is not null;
                // When no page follows, current still points at the disposed page; the finally
                // disposes it a second time, which SKBitmap tolerates.
                if (ahead is not null) current = ahead;
            };
            document.Print();
        }
        finally { current.Dispose(); }
    }

    /// <summary>Remove one of our jobs from the printer's queue.</summary>
    public static bool TryCancel(string printerName, string documentName)
    {
        var cancelled = false;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            // Every job with this exact name is cancelled, not just the first.
            foreach (var job in queue.GetPrintJobInfoCollection())
                if (string.Equals(job.Name, documentName, StringComparison.Ordinal))
                {
                    job.Cancel();
                    cancelled = true;
                }
        }
        catch (PrintSystemException)
        {
        }
        return cancelled;
    }

    /// <summary>
    /// What Windows says about a submitted job now, and how much of it actually came out.
    /// </summary>
    public static JobOutcome Observe(string printerName, string documentName, out string? detail, out int pagesPrinted)
    {
        detail = null;
        pagesPrinted = 0;
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            // Refreshing the queue first means the job list and status reflect the spooler as it
            // is now.
            queue.Refresh();
            var pending = false;
            var troubled = false;
            foreach (var job in queue.GetPrintJobInfoCollection())
            {
                if (!string.Equals(job.Name, documentName, StringComparison.Ordinal)) continue;
                job.Refresh();
                // Pages are summed over every job with the name, covering all the parts of a split
                // run.
                pagesPrinted += job.NumberOfPagesPrinted;
                // A job that is finished adds its pages but does not keep the outcome pending.
                if (job.IsCompleted || job.IsPrinted) continue;
                // A job that has been deleted did not print, and has to say so.
                if (job.IsDeleted || job.IsDeleting)
                {
                    detail = "removed from the Windows print queue";
                    return JobOutcome.Failed;
                }
                pending = true;
                troubled |= job.IsInError || job.IsBlocked || job.IsPaperOut || job.IsOffline ||
                            job.IsUserInterventionRequired || job.IsPaused;
            }

            // No matching job left pending, including none found at all, counts as printed.
            if (!pending) return JobOutcome.Printed;

            if (troubled || SpoolerMonitor.Attention(queue) is not null)
            {
                // The queue's own reason is preferred; a fault seen only on the job gets the
                // generic message.
                detail = SpoolerMonitor.Attention(queue) ?? "Check the printer";
                return JobOutcome.Attention;
            }
            return JobOutcome.InProgress;
        }
        catch (PrintSystemException exception)
        {
            // A spooler error is reported as needing attention, not as failed, so the job is still
            // watched.
            detail = exception.Message;
            return JobOutcome.Attention;
        }
    }

    private static Bitmap ToBitmap(SKBitmap page)
    {
        // Only a non-BGRA page is copied; a BGRA page is read in place and not disposed here.
        using var converted = page.ColorType == SKColorType.Bgra8888 ? null : page.Copy(SKColorType.Bgra8888);
        var source = converted ?? page;
        // Bgra8888 matches the byte order of GDI's 32bpp format, so rows copy without swapping
        // channels.
        var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppRgb);
        bitmap.SetResolution(Constants.RenderDpi, Constants.RenderDpi);
        var data = bitmap.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            // Rows are copied one at a time because Skia's RowBytes and GDI's Stride may differ
            // from width × 4.
            var row = new byte[source.Width * 4];
            var pixels = source.GetPixels();
            for (var y = 0; y < source.Height; y++)
            {
                Marshal.Copy(pixels + y * source.RowBytes, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally { bitmap.UnlockBits(data); }
        return bitmap;
    }

    internal static PaperSize? FindPaper(PrinterSettings settings, string paperSize)
    {
        // Widths and heights are in hundredths of an inch, the unit PaperSize uses; A4 is 8.27 ×
        // 11.69 in, so 827 × 1169.
        var (kind, width, height) =
            paperSize switch
            {
                "A3" => (PaperKind.A3, 1169, 1654),
                "A4" => (PaperKind.A4, 827, 1169),
                "Legal" => (PaperKind.Legal, 850, 1400),
                _ => throw new CannotPrintException($"Unknown paper size {paperSize}.")
            };
        PaperSize? named = null;
        foreach (PaperSize candidate in settings.PaperSizes)
        {
            // An exact kind match wins at once; otherwise the first size within 6 hundredths of an
            // inch on both sides is used.
            if (candidate.Kind == kind) return candidate;
            // A printer can name its sizes however it pleases. What matters is what the paper is: a size within
            // a few hundredths of an inch of the one asked for will do.
            if (named is null && Math.Abs(candidate.Width - width) <= 6 && Math.Abs(candidate.Height - height) <= 6)
                named = candidate;
        }
        return named;
    }

    private static RectangleF FitCentered(Size image, Rectangle bounds)
    {
        // The smaller ratio fits the whole image; e.g. a 2480×3508 image in an 827×1169 page
        // scales by about 0.333.
        var scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
        var w = image.Width * scale;
        var h = image.Height * scale;
        return new RectangleF(bounds.X + (bounds.Width - w) / 2f, bounds.Y + (bounds.Height - h) / 2f, w, h);
    }

    private static string? FindJobId(string printerName, string documentName)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printerName);
            foreach (var job in queue.GetPrintJobInfoCollection())
                if (string.Equals(job.Name, documentName, StringComparison.Ordinal))
                    return job.JobIdentifier.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (PrintSystemException)
        {
        }
        return null;
    }

    public enum JobOutcome { InProgress, Attention, Printed, Failed }
}
