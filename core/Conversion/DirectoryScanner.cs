/*
 * Builds a tree of folder nodes holding the source files found under a folder, treating each zip
 * archive found there as a subfolder whose extracted contents are scanned in turn. ScanAsync runs
 * the recursive walk on a worker thread through a Scan record that carries the options, the
 * progress sink, the cancellation token and the list of extraction folders made so far. Folders
 * and archives with no source files are left out of the tree. On cancellation or an I/O or access
 * error, every extraction folder made so far goes to ArchiveExtractor.RetireExtractRoots; on
 * success they are kept, since archive nodes point into them.
 */
namespace WpdConverter.Core.Conversion;

/// <summary>
/// Success is false with only Error set, or true with RootFolder and TotalFiles set.
/// </summary>
public sealed class DirectoryScanResult
{
    public bool Success { get; init; }
    public WpdFolderInfo? RootFolder { get; init; }
    public int TotalFiles { get; init; }
    public string? Error { get; init; }
}

/// <summary>Finds the source files under a folder, inside zip archives found there too.</summary>
public sealed class DirectoryScanner
{
    /// <summary>
    /// Set as Error on cancellation; it is public so callers can compare a result's Error with it.
    /// </summary>
    public const string CancelledError = "Scan cancelled.";

    private readonly ConverterProduct _product;

    public DirectoryScanner(ConverterProduct product) => _product = product;

    /// <param name="expandFolders">Whether the folder nodes start expanded (a drop of several folders passes false to keep the tree compact).</param>
    public async Task<DirectoryScanResult> ScanAsync(string path, bool includeSubfolders, IProgress<string>? progress,
        CancellationToken ct, bool detectByContent, bool expandFolders = true)
    {
        if (!Directory.Exists(path))
            return new DirectoryScanResult { Error = $"Folder not found: {path}" };

        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        var extracted = new List<string>();
        try
        {
            var scan = new Scan(this, progress, ct, detectByContent, expandFolders, extracted);
            // The walk returns null when it finds no source file, so an empty root node replaces
            // it and an empty folder still succeeds with TotalFiles 0.
            var root = await Task.Run(() => scan.Folder(path, "", name, includeSubfolders), ct)
                ?? new WpdFolderInfo { FolderName = name, FullPath = path, IsExpanded = expandFolders };
            progress?.Report($"Found {root.TotalFileCount} files");
            return new DirectoryScanResult { Success = true, RootFolder = root, TotalFiles = root.TotalFileCount };
        }
        catch (OperationCanceledException)
        {
            // Archives already extracted are retired here, because no returned tree refers to
            // them.
            ArchiveExtractor.RetireExtractRoots(extracted);
            return new DirectoryScanResult { Error = CancelledError };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ArchiveExtractor.RetireExtractRoots(extracted);
            return new DirectoryScanResult { Error = $"Scan failed: {e.Message}" };
        }
    }

    public List<WpdFileInfo> GetSelectedFiles(WpdFolderInfo root) =>
        root.Files.Where(f => f.IsSelected).Concat(root.SubFolders.SelectMany(GetSelectedFiles)).ToList();

    /// <summary>
    /// The extension check runs first, so content detection opens a file only when its extension is
    /// not recognised and detectByContent is set.
    /// </summary>
    private bool IsSourceFile(string file, bool detectByContent) =>
        _product.IsRecognizedInput(file) || (detectByContent && WorksFileDetector.DetectFamily(file) != OutputFamily.Unknown);

    private sealed record Scan(DirectoryScanner Owner, IProgress<string>? Progress, CancellationToken Ct,
        bool DetectByContent, bool Expand, List<string> Extracted)
    {
        /// <summary>The folder's node, or null when it holds no source files (recursively).</summary>
        public WpdFolderInfo? Folder(string dir, string relative, string name, bool recurse)
        {
            Ct.ThrowIfCancellationRequested();
            Progress?.Report($"Scanning {(relative.Length == 0 ? name : relative)}...");
            var node = new WpdFolderInfo { FolderName = name, FullPath = dir, RelativePath = relative, IsExpanded = Expand };
            // Files are taken in case-insensitive name order, so the tree does not follow the file
            // system's enumeration order. A name ending in .zip is always handled as an archive,
            // never as a source file, even with content detection on.
            foreach (var file in Directory.EnumerateFiles(dir).Order(StringComparer.OrdinalIgnoreCase))
            {
                Ct.ThrowIfCancellationRequested();
                var rel = Path.Combine(relative, Path.GetFileName(file));
                if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    if (Archive(file, rel) is { } archiveNode) node.SubFolders.Add(archiveNode);
                }
                else if (Owner.IsSourceFile(file, DetectByContent))
                {
                    node.Files.Add(new WpdFileInfo
                    {
                        FileName = Path.GetFileName(file), FullPath = file, RelativePath = rel,
                        Directory = dir, FileSize = new FileInfo(file).Length,
                    });
                }
            }
            if (recurse)
            {
                // A subfolder that denies access is skipped; any other I/O error ends the whole
                // scan through ScanAsync's handler.
                foreach (var sub in Directory.EnumerateDirectories(dir).Order(StringComparer.OrdinalIgnoreCase))
                {
                    var subName = Path.GetFileName(sub);
                    try
                    {
                        if (Folder(sub, Path.Combine(relative, subName), subName, true) is { } subNode) node.SubFolders.Add(subNode);
                    }
                    catch (UnauthorizedAccessException) { }
                }
            }
            // TotalFileCount includes subfolders and archive nodes, so a folder whose only source
            // files sit inside a nested zip is kept.
            return node.TotalFileCount > 0 ? node : null;
        }

        private WpdFolderInfo? Archive(string zip, string relative)
        {
            string extractRoot;
            try
            {
                extractRoot = ArchiveExtractor.Extract(zip);
            }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                return null; // not a readable zip
            }
            // Recorded before the inner scan, so a cancellation during that scan still retires
            // this folder.
            Extracted.Add(extractRoot);
            // The whole archive is one item: its inner folders are always scanned.
            var node = Folder(extractRoot, relative, Path.GetFileName(zip), true);
            // An archive holding no source files is retired at once and adds no node.
            if (node == null) ArchiveExtractor.RetireExtractRoots(new[] { extractRoot });
            return node;
        }
    }
}
