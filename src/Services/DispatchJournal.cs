/*
 * Persists at most one pending dispatch as a JSON file, by default under the per-user local
 * application data folder. Save writes a temporary sibling file with write-through and a flushed
 * disk buffer, then moves it over the journal, so a crash mid-write leaves the previous journal
 * intact.
 */
using System.Text.Json;

namespace Jalviren.Connector.Services;

public sealed record PendingDispatch(
    Api.Dispatch Dispatch, string Printer, string Stage, string JobId,
    Guid CompletionKey, IReadOnlyList<string>? Printers = null);

public sealed class DispatchJournal(string? path = null)
{
    private readonly string _path = path ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalviren", "pending-dispatch.json");

    public PendingDispatch? Load()
    {
        if (!File.Exists(_path)) return null;
        // A file holding JSON null throws, so a missing file is the only "nothing pending" result.
        return JsonSerializer.Deserialize<PendingDispatch>(File.ReadAllText(_path))
            ?? throw new InvalidDataException("Invalid pending dispatch journal");
    }

    public void Save(PendingDispatch pending)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(pending);
        using (var file = new FileStream(
            _path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            file.Write(bytes);
            file.Flush(true);
        }
        File.Move(_path + ".tmp", _path, overwrite: true);
    }

    /// <summary>
    /// Deleting an absent journal is not an error.
    /// </summary>
    public void Clear() => File.Delete(_path);
}
