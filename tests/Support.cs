using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Jalviren.Connector.Config;
using Jalviren.Connector.Logging;
using Jalviren.Connector.Printing;
using SkiaSharp;

// The spooler stand-in, the printer test hook and the journal's folder are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalviren.Connector.Tests;

/// <summary>A folder of its own for each test: stand-in printers, settings, token and journal.</summary>
public sealed class Workspace : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder for each instance, and every other
    /// path below is built from it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("jalviren-").FullName;
    public string Printers => Path.Combine(Root, "printers");
    public string Shared => Path.Combine(Root, "shared");
    public string User => Path.Combine(Root, "user");
    /// <summary>
    /// A concurrent queue lets the logger add lines from any thread while a test reads them.
    /// </summary>
    public ConcurrentQueue<string> LogLines { get; } = new();
    public StructuredLogger Log { get; }

    public Workspace()
    {
        Directory.CreateDirectory(Printers);
        // This variable is process-wide, which is one reason the assembly turns off parallel
        // tests.
        Environment.SetEnvironmentVariable("WINDOWS_STUB_PRINTERS", Printers);
        // LocalApplicationData, where the dispatch journal lives, follows XDG_DATA_HOME here, once
        // the folder exists.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        // Clears a value that an earlier test may have left in this static.
        PdfPrinter.TestOutputFolder = null;
        Log = new StructuredLogger(LogLines.Enqueue, LogLevel.Debug, () => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Writes one file per printer, named after it, so calling this again with the same name
    /// replaces that printer. Unset values default to A4 paper only, no conditions and at most 99
    /// copies.
    /// </summary>
    public void Printer(string name, bool colour = false, bool duplex = false, string[]? paper = null,
        int maximumCopies = 99, bool isDefault = false, string[]? conditions = null, string? port = null, string? driver = null) =>
        File.WriteAllText(Path.Combine(Printers, name + ".json"), JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["name"] = name, ["colour"] = colour, ["duplex"] = duplex, ["paper"] = paper ?? ["A4"],
            ["maximum_copies"] = maximumCopies, ["default"] = isDefault, ["conditions"] = conditions ?? [],
            ["port"] = port, ["driver"] = driver,
        }));

    /// <summary>Changes a printer's conditions while the connector runs, as a person at it would.</summary>
    public void Conditions(string name, params string[] conditions)
    {
        var file = Path.Combine(Printers, name + ".json");
        // System.Text.Json reads the values back as JsonElement and writes them out unchanged, so
        // only the conditions differ.
        var printer = JsonSerializer.Deserialize<Dictionary<string, object?>>(File.ReadAllText(file))!;
        printer["conditions"] = conditions;
        File.WriteAllText(file, JsonSerializer.Serialize(printer));
    }

    /// <summary>The jobs still queued on a stand-in printer.</summary>
    public string[] Queued(string name) => Directory.Exists(Path.Combine(Printers, name + ".queue"))
        ? Directory.GetFiles(Path.Combine(Printers, name + ".queue"), "*.json") : [];

    /// <summary>Every PDF the stand-in spooler was given for a printer, printed or not.</summary>
    public string[] Spooled(string name) => Directory.Exists(Path.Combine(Printers, name + ".queue"))
        ? Directory.GetFiles(Path.Combine(Printers, name + ".queue"), "*.pdf") : [];

    public LocalState State(string apiBaseUrl, string? realtimeUrl = null, string? testOutputFolder = null)
    {
        Directory.CreateDirectory(Shared);
        // The anonymous type keeps PascalCase property names. RealtimeUrl falls back to the API
        // URL when none is given.
        File.WriteAllText(Path.Combine(Shared, "settings.json"), JsonSerializer.Serialize(new
        {
            ApiBaseUrl = apiBaseUrl, RealtimeUrl = realtimeUrl ?? apiBaseUrl, TestOutputFolder = testOutputFolder
        }));
        return LocalState.Load(Shared, User);
    }

    public void Dispose()
    {
        PdfPrinter.TestOutputFolder = null;
        // An IOException, such as from a file still held open, is ignored, so a test never fails
        // here, though the folder may be left behind.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>A PDF of the given number of A4 pages.</summary>
    public static byte[] Pdf(int pages)
    {
        using var stream = new MemoryStream();
        using (var document = SKDocument.CreatePdf(stream))
        {
            for (var n = 0; n < pages; n++)
            {
                // 595 by 842 points is the A4 page size.
                var canvas = document.BeginPage(595, 842);
                using var ink = new SKPaint { Color = SKColors.Black };
                // Each page's rectangle sits 10 points lower than the page before, so no two pages
                // are identical.
                canvas.DrawRect(50, 50 + n * 10, 200, 100, ink);
                document.EndPage();
            }
        }
        // The stream is read only after the document is disposed, which finishes writing the PDF.
        return stream.ToArray();
    }
}

/// <summary>The backend stand-in (stubs/backend), started fresh on a free loopback port.</summary>
public sealed class Backend : IDisposable
{
    private readonly Process _node;
    public string Url { get; }
    public HttpClient Shop { get; }

    public Backend(params string[] arguments)
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until the stub script appears. GetDirectoryName
        // returns null at the filesystem root, which ends the search with an exception.
        while (!File.Exists(Path.Combine(root, "stubs", "backend", "server.js")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/backend not found");
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Port 0 comes first, followed by any extra arguments.
        foreach (var argument in new[] { Path.Combine(root, "stubs", "backend", "server.js"), "0" }.Concat(arguments))
            start.ArgumentList.Add(argument);
        _node = Process.Start(start)!;
        // Blocks until the server prints its first line. If output ends with no line, the error
        // output becomes the exception message.
        var line = _node.StandardOutput.ReadLine() ?? throw new InvalidOperationException(_node.StandardError.ReadToEnd());
        Url = line[line.IndexOf("http://", StringComparison.Ordinal)..];
        Shop = new HttpClient { BaseAddress = new Uri(Url) };
    }

    public async Task<JsonElement> Post(string path, object body)
    {
        var response = await Shop.PostAsJsonAsync(path, body);
        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        // The body is read before the assert, so a failure message shows what the server replied.
        Assert.True(response.IsSuccessStatusCode, $"{path}: {json}");
        return json;
    }

    public async Task<string> AddOrder(string shortId, int pages = 1, int copies = 1, string paymentMethod = "merchant_checkout",
        string? authorisedBy = null, string colourMode = "bw")
    {
        // Creates an order with a single document whose page count matches the generated PDF.
        var order = await Post("shop/orders", new
        {
            short_id = shortId,
            payment_method = paymentMethod,
            manual_print_authorized_by = authorisedBy,
            documents = new[] { new { pdf_base64 = Convert.ToBase64String(Workspace.Pdf(pages)), page_count = pages, copies, colour_mode = colourMode } },
        });
        return order.GetProperty("order_id").GetString()!;
    }

    /// <summary>
    /// Fetches every order. Single throws if the id is missing or appears more than once.
    /// </summary>
    public async Task<JsonElement> Order(string orderId) =>
        (await Shop.GetFromJsonAsync<JsonElement[]>("shop/orders"))!.Single(o => o.GetProperty("order_id").GetString() == orderId);

    public void Dispose()
    {
        Shop.Dispose();
        // Waiting for exit ensures the process has ended before its handle is disposed.
        _node.Kill();
        _node.WaitForExit();
        _node.Dispose();
    }
}

public static class Eventually
{
    /// <summary>Polls until the condition holds, and fails with what was last seen when it doesn't in time.</summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> condition, int seconds = 30)
    {
        // The condition is checked before the deadline, so the read runs at least once even with
        // zero seconds. With 30 seconds and 100 ms pauses, that is roughly 300 reads.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await read();
            if (condition(value)) return value;
            if (DateTime.UtcNow > until) Assert.Fail($"Not reached in {seconds}s; last seen: {value}");
            await Task.Delay(100);
        }
    }
}
