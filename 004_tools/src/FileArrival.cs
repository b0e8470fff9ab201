namespace Zalvono.LocalIpc;

/// <summary>Reports the names of JSON files that are created, rewritten, or renamed in a
/// directory as wakeups.</summary>
internal sealed class FileArrival : IDisposable
{
    private readonly FileSystemWatcher watcher;
    internal FileArrival(string directory, Action<string> arrived)
    {
        watcher = new FileSystemWatcher(directory, "*.json")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
        };
        // A null name is passed on as an empty string. One write can raise several events, so the
        // callback must tolerate repeats.
        watcher.Created += (_, e) => arrived(e.Name ?? "");
        watcher.Changed += (_, e) => arrived(e.Name ?? "");
        watcher.Renamed += (_, e) => arrived(e.Name ?? "");
        watcher.EnableRaisingEvents = true;
    }
    public void Dispose() => watcher.Dispose();
}
