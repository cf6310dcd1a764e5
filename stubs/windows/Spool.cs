// Stand-in for the Windows print spooler's own store, for the Linux build only. Printers are
// described by JSON files in the folder that WINDOWS_STUB_PRINTERS names, one file a printer:
//   { "name": "Front Laser", "port": "USB001", "driver": "Laser 400", "colour": false,
//     "duplex": true, "paper": ["A4", "A3", "Wide=1100x1700"], "maximum_copies": 99,
//     "hard_margin_x": 16, "hard_margin_y": 16, "default": true, "conditions": ["toner_low"] }
// Paper is a standard name, or name=WIDTHxHEIGHT in hundredths of an inch. Conditions are
// out_of_paper, paper_jam, door_open, toner_low, paper_problem, error, offline, not_available,
// paused and user_intervention. Files are read afresh on every look, so a condition can be changed
// while the connector runs. A printer's queued jobs are kept as N.json, and the PDF of each as
// N.pdf, in the folder <printer file>.queue beside its file; a job that has printed is renamed
// N.done and is no longer queued.
using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jalviren.Stubs.Windows;

internal sealed class StubPrinter
{
    public string Name { get; set; } = "";
    public string? Port { get; set; }
    public string? Driver { get; set; }
    public bool Colour { get; set; }
    public bool Duplex { get; set; }
    public List<string> Paper { get; set; } = ["A4"];
    public int MaximumCopies { get; set; } = 999;
    public float HardMarginX { get; set; }
    public float HardMarginY { get; set; }
    public bool Default { get; set; }
    public List<string> Conditions { get; set; } = [];
    [JsonIgnore] public string Queue { get; set; } = "";

    public bool Has(string condition) => Conditions.Contains(condition, StringComparer.OrdinalIgnoreCase);

    /// <summary>Low toner alone still prints; any other condition holds the queue.</summary>
    public bool Stopped => Conditions.Any(c => !c.Equals("toner_low", StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<PaperSize> PaperSizes() => Paper.Select(entry =>
    {
        var custom = entry.Split('=', 2);
        if (custom.Length == 2)
        {
            var size = custom[1].Split('x');
            return new PaperSize(custom[0], PaperKind.Custom, int.Parse(size[0]), int.Parse(size[1]));
        }
        var (kind, width, height) = Standard.TryGetValue(entry, out var known)
            ? known : throw new InvalidDataException($"Unknown paper '{entry}' in the printer file of {Name}.");
        return new PaperSize(entry, kind, width, height);
    }).ToList();

    private static readonly Dictionary<string, (PaperKind, int, int)> Standard = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A3"] = (PaperKind.A3, 1169, 1654),
        ["A4"] = (PaperKind.A4, 827, 1169),
        ["A5"] = (PaperKind.A5, 583, 827),
        ["Letter"] = (PaperKind.Letter, 850, 1100),
        ["Legal"] = (PaperKind.Legal, 850, 1400),
    };
}

internal sealed class StubJob
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Pages { get; set; }
    public int Copies { get; set; }
    public int Printed { get; set; }
    [JsonIgnore] public bool Done => Printed >= Pages * Copies;
    [JsonIgnore] public string File { get; set; } = "";
}

internal static class Spool
{
    public const string Variable = "WINDOWS_STUB_PRINTERS";
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    private static string? Folder => Environment.GetEnvironmentVariable(Variable);

    public static IReadOnlyList<StubPrinter> Printers()
    {
        if (Folder is not { } folder || !Directory.Exists(folder)) return [];
        return Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal).Select(file =>
        {
            var printer = JsonSerializer.Deserialize<StubPrinter>(File.ReadAllText(file), Json)
                ?? throw new InvalidDataException($"{file} holds no printer.");
            printer.Queue = Path.ChangeExtension(file, ".queue");
            return printer;
        }).ToList();
    }

    /// <summary>Printer names are matched without regard to case, as Windows does.</summary>
    public static StubPrinter? Find(string? name) =>
        Printers().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<StubJob> Jobs(StubPrinter printer)
    {
        lock (Gate)
        {
            if (!Directory.Exists(printer.Queue)) return [];
            return Directory.GetFiles(printer.Queue, "*.json").Select(Read).OfType<StubJob>()
                .OrderBy(j => j.Id).ToList();
        }
    }

    public static StubJob? Read(string file)
    {
        lock (Gate)
        {
            if (!File.Exists(file)) return null;
            var job = JsonSerializer.Deserialize<StubJob>(File.ReadAllText(file), Json)!;
            job.File = file;
            return job;
        }
    }

    /// <summary>Queues a job; its PDF stays beside it after it has printed.</summary>
    public static int Submit(StubPrinter printer, string name, int pages, int copies, byte[] pdf)
    {
        lock (Gate)
        {
            var folder = Directory.GetParent(printer.Queue)!.FullName;
            // Ids run across all printers and are never reused, since the PDFs stay.
            var id = 1 + Directory.GetFiles(folder, "*.pdf", SearchOption.AllDirectories)
                .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0)
                .DefaultIfEmpty(0).Max();
            Directory.CreateDirectory(printer.Queue);
            File.WriteAllBytes(Path.Combine(printer.Queue, $"{id}.pdf"), pdf);
            Write(new StubJob { Id = id, Name = name, Pages = pages, Copies = copies,
                File = Path.Combine(printer.Queue, $"{id}.json") });
            return id;
        }
    }

    /// <summary>
    /// Prints the next page of a queued job unless its printer is held. Once every page of every
    /// copy is out, the job is kept as N.done, so a later look at it finds it printed rather than
    /// taken out.
    /// </summary>
    public static void Advance(StubPrinter printer, string file)
    {
        lock (Gate)
        {
            if (printer.Stopped || Read(file) is not { } job) return;
            job.Printed++;
            Write(job);
            if (job.Done) File.Move(file, Done(file), true);
        }
    }

    public static string Done(string file) => Path.ChangeExtension(file, ".done");

    public static void Write(StubJob job)
    {
        lock (Gate) File.WriteAllText(job.File, JsonSerializer.Serialize(job, Json));
    }

    public static void Remove(StubJob job)
    {
        lock (Gate) File.Delete(job.File);
    }
}
