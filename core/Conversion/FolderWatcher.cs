/*
 * Collects the paths of recognised files reported by a FileSystemWatcher into a pending map, and a
 * 500 ms timer checks each one until its size is the same at two checks and it opens with no
 * sharing; the ready paths of a tick go to the callback as one list. Watcher events and timer
 * ticks share the pending and reported sets under one lock, while the callback runs outside it.
 * Nothing is noted or reported until Start is called.
 */
namespace WpdConverter.Core.Conversion;

/// <summary>
/// Watches a folder for new recognised files and hands them over in batches once each is complete
/// (its size held still between two checks and it opens for exclusive reading). A file is reported once.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly ConverterProduct _product;
    private readonly Action<IReadOnlyList<string>> _onBatch;
    private readonly FileSystemWatcher _watcher;
    private readonly Timer _timer;
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _pending = new(PathComparer); // path -> size at last check
    private readonly HashSet<string> _reported = new(PathComparer);
    /// <summary>
    /// True while a tick runs, its callback included, so a timer callback arriving meanwhile
    /// returns at once instead of checking in parallel.
    /// </summary>
    private bool _ticking;

    public FolderWatcher(ConverterProduct product, string folder, bool includeSubfolders, Action<IReadOnlyList<string>> onBatch)
    {
        _product = product;
        _onBatch = onBatch;
        _watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = includeSubfolders,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        _watcher.Created += (_, e) => Note(e.FullPath);
        _watcher.Changed += (_, e) => Note(e.FullPath);
        _watcher.Renamed += (_, e) => Note(e.FullPath);
        // Created with no due time, so it first fires once Start sets it.
        _timer = new Timer(_ => Tick());
    }

    public void Start()
    {
        _watcher.EnableRaisingEvents = true;
        _timer.Change(500, 500);
    }

    private void Note(string path)
    {
        if (!_product.IsRecognizedInput(path)) return;
        lock (_gate)
        {
            // -1 never equals a real size, so a new path needs at least two ticks, about 500 ms of
            // unchanged size, before it is ready; later events for a pending path keep its
            // recorded size.
            if (!_reported.Contains(path) && !_pending.ContainsKey(path))
                _pending[path] = -1;
        }
    }

    private void Tick()
    {
        var ready = new List<string>();
        lock (_gate)
        {
            if (_ticking) return;
            _ticking = true;
            foreach (var (path, lastSize) in _pending.ToList())
            {
                long size;
                try { size = new FileInfo(path).Length; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    _pending.Remove(path); // gone again
                    continue;
                }
                _pending[path] = size;
                // A changed size is stored and waits for the next tick; a file still open
                // elsewhere fails CanOpen and stays pending.
                if (size != lastSize || !CanOpen(path)) continue;
                _pending.Remove(path);
                // Marked reported before the callback runs, so the path is never handed over
                // again, even if the callback throws.
                _reported.Add(path);
                ready.Add(path);
            }
        }
        try
        {
            if (ready.Count > 0) _onBatch(ready);
        }
        finally
        {
            lock (_gate) _ticking = false;
        }
    }

    private static bool CanOpen(string path)
    {
        try
        {
            // FileShare.None makes this open fail while any other handle to the file is open.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _watcher.Dispose();
        _timer.Dispose();
    }
}
