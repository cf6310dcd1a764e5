using Jalviren.Connector.Printing;

namespace Jalviren.Connector.Tests;

/// <summary>PdfPrinter and SpoolerMonitor on the stand-in spooler.</summary>
public sealed class PrintingTests : IDisposable
{
    private readonly Workspace _space = new();

    public void Dispose() => _space.Dispose();

    /// <summary>
    /// Every spec uses the job name "Jalviren d-1", which Observe and TryCancel use later to find
    /// the job.
    /// </summary>
    private static PrintSpec Spec(string printer, bool colour = false, bool duplex = false, string paper = "A4", int copies = 1) =>
        new(printer, paper, colour, duplex, copies, "Jalviren d-1");

    [Fact]
    public void The_test_page_is_a_one_page_job_on_the_chosen_printer()
    {
        _space.Printer("Front", colour: true);

        PdfPrinter.PrintTestPage("Front", colour: true, "Copy Corner");

        var pdf = Assert.Single(_space.Spooled("Front"));
        Assert.Equal(1, PDFtoImage.Conversion.GetPageCount(File.ReadAllBytes(pdf)));
        Assert.Single(_space.Queued("Front"));
    }

    [Fact]
    public void Check_refuses_what_would_not_print_as_paid()
    {
        _space.Printer("Mono", paper: ["A4"]);
        var two = Workspace.Pdf(2);

        // Each call breaks one rule: an unreadable file, fewer pages than paid for, a missing
        // printer, colour on a mono printer, or missing paper.
        Assert.Equal("The file could not be opened.",
            Assert.Throws<CannotPrintException>(() => PdfPrinter.Check("not a pdf"u8.ToArray(), 1, Spec("Mono"))).Message);
        Assert.Equal("The file has 2 pages but 3 were paid for.",
            Assert.Throws<CannotPrintException>(() => PdfPrinter.Check(two, 3, Spec("Mono"))).Message);
        Assert.Equal("Gone is not installed on this PC.",
            Assert.Throws<CannotPrintException>(() => PdfPrinter.Check(two, 2, Spec("Gone"))).Message);
        Assert.Equal("Mono cannot print colour.",
            Assert.Throws<CannotPrintException>(() => PdfPrinter.Check(two, 2, Spec("Mono", colour: true))).Message);
        Assert.Equal("Mono does not have A3 paper.",
            Assert.Throws<CannotPrintException>(() => PdfPrinter.Check(two, 2, Spec("Mono", paper: "A3"))).Message);
    }

    [Fact]
    public void Check_notes_a_one_sided_print_and_finds_paper_by_its_size()
    {
        // The Simplex printer's only paper is not named A4, yet the A4 spec is expected to find it
        // by size.
        _space.Printer("Simplex", paper: ["Sheet=828x1170"]);
        _space.Printer("Duplex", duplex: true);

        // A printer that cannot print both sides does not fail Check; Check returns a note, and
        // returns null when there is nothing to note.
        Assert.Equal("Printed on one side: this printer cannot print both sides.",
            PdfPrinter.Check(Workspace.Pdf(1), 1, Spec("Simplex", duplex: true)));
        Assert.Null(PdfPrinter.Check(Workspace.Pdf(1), 1, Spec("Duplex", duplex: true)));
    }

    [Fact]
    public void Print_splits_copies_by_the_drivers_maximum()
    {
        _space.Printer("Small", maximumCopies: 2);

        // With a driver maximum of 2, five copies split into jobs of 2, 2 and 1; Print returns "1"
        // here.
        var id = PdfPrinter.Print(Workspace.Pdf(1), Spec("Small", copies: 5));

        var jobs = _space.Queued("Small").Select(File.ReadAllText).ToList();
        Assert.Equal(3, jobs.Count);
        Assert.Equal(new[] { 2, 2, 1 }, jobs.Select(j => System.Text.Json.JsonDocument.Parse(j).RootElement.GetProperty("copies").GetInt32()).Order().Reverse());
        Assert.Equal("1", id);
    }

    [Fact]
    public void Print_to_the_test_folder_writes_each_part_to_a_file()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_space.Root, "out")).FullName;
        _space.Printer("Small", maximumCopies: 2);
        // The folder is a static setting, and once set, Print writes files instead of queueing
        // jobs.
        PdfPrinter.TestOutputFolder = folder;

        // Print returns null here, and three copies at a maximum of 2 give two files (2 + 1).
        Assert.Null(PdfPrinter.Print(Workspace.Pdf(1), Spec("Small", copies: 3)));

        Assert.Equal(2, Directory.GetFiles(folder, "*.pdf").Length);
        Assert.Empty(_space.Queued("Small"));
    }

    [Fact]
    public void Lists_real_printers_sorted_and_leaves_out_virtual_ones()
    {
        _space.Printer("zeta");
        _space.Printer("Alpha");
        _space.Printer("Fax", port: "SHRFAX:");
        _space.Printer("Save as PDF", driver: "Microsoft Print To PDF");
        // The fax port, the PDF driver and the nul port are all excluded, even though the nul
        // printer is the default.
        _space.Printer("Nowhere", port: "nul:", isDefault: true);

        Assert.Equal(["Alpha", "zeta"], SpoolerMonitor.ListPrinters());
        // A virtual default printer is no default.
        Assert.Null(SpoolerMonitor.DefaultPrinterName());
    }

    [Fact]
    public void Attention_says_the_most_physical_problem_first()
    {
        // With several conditions, out_of_paper wins over paper_jam and offline, and paper_jam
        // wins over offline.
        _space.Printer("P", conditions: ["offline", "paper_jam", "out_of_paper"]);
        Assert.Equal("Add paper", SpoolerMonitor.Attention("P"));
        _space.Conditions("P", "offline", "paper_jam");
        Assert.Equal("Clear the paper jam", SpoolerMonitor.Attention("P"));
        _space.Conditions("P", "toner_low");
        // toner_low alone needs no attention, but together with error it reports the toner.
        Assert.Null(SpoolerMonitor.Attention("P"));
        _space.Conditions("P", "toner_low", "error");
        Assert.Equal("Replace the toner", SpoolerMonitor.Attention("P"));
        // A paused printer reports the pause, even when an error is also set.
        _space.Conditions("P", "paused", "error");
        Assert.Equal("The printer is paused in Windows", SpoolerMonitor.Attention("P"));
        Assert.Equal("The printer is not installed on this PC", SpoolerMonitor.Attention("Gone"));
    }

    [Fact]
    public void Sample_reads_idle_printing_and_error()
    {
        _space.Printer("P");
        Assert.Equal(SpoolerState.Idle, SpoolerMonitor.Sample("P"));
        PdfPrinter.Print(Workspace.Pdf(1), Spec("P"));
        // A queued job makes the printer read as Printing; door_open, or a printer that is not
        // installed, reads as Error.
        Assert.Equal(SpoolerState.Printing, SpoolerMonitor.Sample("P"));
        _space.Conditions("P", "door_open");
        Assert.Equal(SpoolerState.Error, SpoolerMonitor.Sample("P"));
        Assert.Equal(SpoolerState.Error, SpoolerMonitor.Sample("Gone"));
        Assert.Equal("error", SpoolerMonitor.ToWire(SpoolerState.Error));
    }

    [Fact]
    public void Observe_follows_a_job_until_its_pages_are_out()
    {
        _space.Printer("P");
        PdfPrinter.Print(Workspace.Pdf(2), Spec("P"));

        _space.Conditions("P", "out_of_paper");
        // While out of paper, no page has come out and the reason is given.
        Assert.Equal(PdfPrinter.JobOutcome.Attention, PdfPrinter.Observe("P", "Jalviren d-1", out var why, out var pages));
        Assert.Equal(("Add paper", 0), (why, pages));

        _space.Conditions("P");
        // Once the condition clears, each Observe advances one page, 1 then 2; the second call
        // returns Printed for this two-page job.
        Assert.Equal(PdfPrinter.JobOutcome.InProgress, PdfPrinter.Observe("P", "Jalviren d-1", out _, out pages));
        Assert.Equal(1, pages);
        Assert.Equal(PdfPrinter.JobOutcome.Printed, PdfPrinter.Observe("P", "Jalviren d-1", out _, out pages));
        Assert.Equal(2, pages);

        // A printer that is not installed reports Attention with a reason rather than throwing.
        Assert.Equal(PdfPrinter.JobOutcome.Attention, PdfPrinter.Observe("Gone", "Jalviren d-1", out why, out _));
        Assert.NotNull(why);
    }

    [Fact]
    public void A_cancelled_job_leaves_the_queue()
    {
        _space.Printer("P");
        PdfPrinter.Print(Workspace.Pdf(1), Spec("P"));

        Assert.True(PdfPrinter.TryCancel("P", "Jalviren d-1"));
        // The second cancel finds no job, and a missing printer also returns false.
        Assert.False(PdfPrinter.TryCancel("P", "Jalviren d-1"));
        Assert.False(PdfPrinter.TryCancel("Gone", "Jalviren d-1"));
        Assert.Empty(_space.Queued("P"));
    }
}
