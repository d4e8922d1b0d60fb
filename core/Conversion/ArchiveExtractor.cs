using System.IO.Compression;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Opens zip archives found while scanning into extract roots under one temp folder, and remembers
/// which archive each root came from so converted files can be placed by the archive plan.
/// </summary>
public static class ArchiveExtractor
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> LiveRoots = new(); // extract root -> archive path

    private static readonly string InstancesRoot = Path.Combine(Path.GetTempPath(), "WorksConverter-extract");

    /// <summary>This instance's own folder: another instance of the app may be using its extractions meanwhile.</summary>
    public static string TempRoot { get; } = Path.Combine(InstancesRoot, Environment.ProcessId.ToString());

    /// <summary>Extracts the archive into a new extract root and returns that root.</summary>
    public static string Extract(string archivePath)
    {
        var root = Path.Combine(TempRoot, Path.GetFileNameWithoutExtension(archivePath) + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(root);
        try
        {
            ZipFile.ExtractToDirectory(archivePath, root);
        }
        catch
        {
            ConversionService.TryDeleteDirectory(root);
            throw;
        }
        lock (Gate)
        {
            LiveRoots[root] = Path.GetFullPath(archivePath);
        }
        return root;
    }

    /// <summary>Finds the archive an extracted file came from, and the file's path inside it.</summary>
    public static bool TryGetSourceArchive(string extractedPath, out string archivePath, out string pathInArchive)
    {
        var full = Path.GetFullPath(extractedPath);
        lock (Gate)
        {
            foreach (var (root, archive) in LiveRoots)
            {
                if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    archivePath = archive;
                    pathInArchive = Path.GetRelativePath(root, full);
                    // An archive found inside another lands by the outer one's plan, in a folder named after it.
                    if (TryGetSourceArchive(archive, out var outer, out var inOuter))
                    {
                        archivePath = outer;
                        pathInArchive = Path.Combine(Path.ChangeExtension(inOuter, null), pathInArchive);
                    }
                    return true;
                }
            }
        }
        archivePath = pathInArchive = "";
        return false;
    }

    public static IReadOnlyList<string> SnapshotExtractRoots()
    {
        lock (Gate)
        {
            return LiveRoots.Keys.ToList();
        }
    }

    /// <summary>Deletes the extract roots that were live when the snapshot was taken.</summary>
    public static void RetireExtractRoots(IEnumerable<string> snapshot)
    {
        foreach (var root in snapshot)
        {
            lock (Gate)
            {
                LiveRoots.Remove(root);
            }
            ConversionService.TryDeleteDirectory(root);
        }
    }

    public static void CleanupTempRoot()
    {
        lock (Gate)
        {
            LiveRoots.Clear();
        }
        // This instance's extractions, and those left by instances that have ended.
        foreach (var dir in Directory.Exists(InstancesRoot) ? Directory.GetDirectories(InstancesRoot) : [])
            if (dir == TempRoot || !int.TryParse(Path.GetFileName(dir), out var pid) || !ConversionService.IsRunning(pid))
                ConversionService.TryDeleteDirectory(dir);
    }
}
