/*
 * Exercises DirectoryScanner against real folders made under the test temp root: what gets kept,
 * how folders and zip archives become nodes, how selection is counted, and how failures are
 * reported. In these calls the second ScanAsync argument chooses the whole tree or only the top
 * folder, and the last one chooses detection by file content instead of by extension. The
 * OleSamples compound files exist to test that content detection.
 */
using System.IO.Compression;
using System.Text;
using OpenMcdf;
using WpdConverter.Core.Conversion;

namespace WorksConverter.Tests;

/// <summary>Makes an OLE compound Works word-processor file (a CONTENTS stream), with summary properties if given.</summary>
internal static class OleSamples
{
    public static string WriteOleWps(string path, params (uint Id, string Value)[] summary)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var root = RootStorage.Create(path, OpenMcdf.Version.V3, StorageModeFlags.None);
        using (var contents = root.CreateStream("CONTENTS")) contents.Write(new byte[600]);
        if (summary.Length == 0) return path;

        var values = new MemoryStream();
        var offsets = new List<int>();
        foreach (var (_, value) in summary)
        {
            // Offsets count from the section start: 8 bytes of size and count, one 8-byte
            // id/offset pair per property, then the values. For two properties "A" and "Bob", the
            // first value sits at 8 + 16 + 0 = 24. Its entry is 4 + 4 + 2 = 10 bytes, padded to
            // 12, so the second starts at 36.
            offsets.Add(8 + 8 * summary.Length + (int)values.Length);
            var bytes = Encoding.ASCII.GetBytes(value + "\0");
            values.Write(BitConverter.GetBytes(0x1Eu));
            values.Write(BitConverter.GetBytes(bytes.Length));
            values.Write(bytes);
            while (values.Length % 4 != 0) values.WriteByte(0);
        }
        var set = new MemoryStream();
        var w = new BinaryWriter(set);
        w.Write((ushort)0xFFFE); w.Write((ushort)0); w.Write(0u); w.Write(new byte[16]); w.Write(1u);
        // The section offset 48 is the header's 2 + 2 + 4 + 16 + 4 = 28 bytes plus this 16-byte id
        // and the 4-byte offset field itself, so the section starts right after it.
        w.Write(new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9").ToByteArray()); w.Write(48u);
        w.Write(8 + 8 * summary.Length + (int)values.Length); w.Write(summary.Length);
        for (var i = 0; i < summary.Length; i++) { w.Write(summary[i].Id); w.Write(offsets[i]); }
        w.Write(values.ToArray());
        using (var stream = root.CreateStream("\u0005SummaryInformation")) stream.Write(set.ToArray());
        return path;
    }
}

public class ScanTests
{
    private readonly DirectoryScanner _scanner = new(ConverterProduct.Works);

    [Fact]
    public async Task NestedFolder_WithAndWithoutSubfolders_LeavesOutFoldersWithoutWorksFiles()
    {
        var root = TestEnvironment.NewDir("scan-nested");
        WorksSamples.WriteWps(Path.Combine(root, "a.wps"));
        WorksSamples.WriteWks(Path.Combine(root, "sub", "b.wks"));
        WorksSamples.WriteWks(Path.Combine(root, "sub", "deeper", "c.WDB"));
        File.WriteAllText(Path.Combine(root, "notes.txt"), "not works");
        Directory.CreateDirectory(Path.Combine(root, "empty", "inner"));
        File.WriteAllText(Path.Combine(root, "empty", "inner", "readme.txt"), "x");

        // The text files are not counted, and the branch holding only readme.txt is dropped, which
        // leaves sub as the root's only child.
        var all = await _scanner.ScanAsync(root, true, null, CancellationToken.None, false);
        Assert.True(all.Success);
        Assert.Equal(3, all.TotalFiles);
        Assert.Equal(new[] { "a.wps" }, all.RootFolder!.Files.Select(f => f.FileName));
        var sub = Assert.Single(all.RootFolder.SubFolders);
        Assert.Equal("sub", sub.FolderName);
        Assert.Equal(Path.Combine("sub", "deeper", "c.WDB"), Assert.Single(Assert.Single(sub.SubFolders).Files).RelativePath);

        var top = await _scanner.ScanAsync(root, false, null, CancellationToken.None, false);
        Assert.Equal(1, top.TotalFiles);
        Assert.Empty(top.RootFolder!.SubFolders);

        // Clearing b.wks leaves a.wps and c.WDB in tree order. SelectedFileCount on the root
        // counts the selected files of its whole subtree, the deepest folder included.
        sub.Files[0].IsSelected = false;
        Assert.Equal(new[] { "a.wps", "c.WDB" }, _scanner.GetSelectedFiles(all.RootFolder).Select(f => f.FileName));
        Assert.Equal(2, all.RootFolder.SelectedFileCount);
    }

    [Fact]
    public async Task DetectByContent_FindsWorksFilesWithOtherExtensions_AndTheirFamily()
    {
        var root = TestEnvironment.NewDir("scan-content");
        var ole = OleSamples.WriteOleWps(Path.Combine(root, "letter.doc"));
        var works2 = Path.Combine(root, "old.bin");
        // Bytes starting 0x01 0xFE count as a word-processor file by content, though .bin is not a
        // Works extension.
        File.WriteAllBytes(works2, new byte[] { 0x01, 0xFE, 0, 0, 0x55, 0x66, 0x77, 0x88, 0x99 });
        var sheet = WorksSamples.WriteWks(Path.Combine(root, "budget.dat"));
        File.WriteAllBytes(Path.Combine(root, "junk.dat"), Encoding.ASCII.GetBytes("plain text, not Works"));
        File.WriteAllBytes(Path.Combine(root, "tiny.dat"), new byte[] { 0 });
        using (var other = RootStorage.Create(Path.Combine(root, "other.xls"), OpenMcdf.Version.V3, StorageModeFlags.None))
        using (var s = other.CreateStream("Workbook")) s.Write(new byte[10]);

        // Only the three Works files survive, listed by name rather than in the order they were
        // written.
        var byContent = await _scanner.ScanAsync(root, true, null, CancellationToken.None, true);
        Assert.Equal(new[] { "budget.dat", "letter.doc", "old.bin" }, byContent.RootFolder!.Files.Select(f => f.FileName));

        var byExtension = await _scanner.ScanAsync(root, true, null, CancellationToken.None, false);
        Assert.True(byExtension.Success);
        Assert.Equal(0, byExtension.TotalFiles);

        // GetFamily reads content too, and a path that does not exist yields Unknown instead of
        // throwing.
        Assert.Equal(OutputFamily.Word, WorksFormatRegistry.GetFamily(ole));
        Assert.Equal(OutputFamily.Word, WorksFormatRegistry.GetFamily(works2));
        Assert.Equal(OutputFamily.Spreadsheet, WorksFormatRegistry.GetFamily(sheet));
        Assert.Equal(OutputFamily.Unknown, WorksFormatRegistry.GetFamily(Path.Combine(root, "missing.dat")));
    }

    [Fact]
    public async Task ZipWithWorksFile_IsAFolderNode_ZipWithoutOneIsLeftOutAndRetired()
    {
        var root = TestEnvironment.NewDir("scan-zip");
        var src = TestEnvironment.NewDir("scan-zip-src");
        WorksSamples.WriteWps(Path.Combine(src, "inner", "doc.wps"));
        ZipFile.CreateFromDirectory(src, Path.Combine(root, "docs.zip"));
        // A random suffix makes this zip's name unique, so the TempRoot check at the end matches
        // only folders from this run.
        var noWorks = "noworks" + Guid.NewGuid().ToString("N")[..8];
        var txtDir = TestEnvironment.NewDir("scan-zip-txt");
        File.WriteAllText(Path.Combine(txtDir, "readme.txt"), "x");
        ZipFile.CreateFromDirectory(txtDir, Path.Combine(root, noWorks + ".zip"));
        File.WriteAllText(Path.Combine(root, "broken.zip"), "not a zip");

        // Without recursion the top-level zip still becomes a folder node named after the archive,
        // with the zip's inner folder as its child.
        var result = await _scanner.ScanAsync(root, false, null, CancellationToken.None, false);

        Assert.True(result.Success);
        var archive = Assert.Single(result.RootFolder!.SubFolders);
        Assert.Equal("docs.zip", archive.FolderName);
        var file = Assert.Single(Assert.Single(archive.SubFolders).Files);
        Assert.True(File.Exists(file.FullPath));
        Assert.True(ArchiveExtractor.TryGetSourceArchive(file.FullPath, out var zip, out var inZip));
        Assert.Equal(Path.Combine(root, "docs.zip"), zip);
        Assert.Equal(Path.Combine("inner", "doc.wps"), inZip);
        // The extraction of the zip that held no Works file must be removed.
        Assert.Empty(Directory.GetDirectories(ArchiveExtractor.TempRoot, noWorks + "*"));
    }

    [Fact]
    public async Task CancelledOrMissingFolderScan_FailsWithItsError()
    {
        var root = TestEnvironment.NewDir("scan-cancel");
        WorksSamples.WriteWps(Path.Combine(root, "a.wps"));
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the scan starts, so the result carries failure and this
        // exact message instead of an exception.
        cts.Cancel();

        var cancelled = await _scanner.ScanAsync(root, true, null, cts.Token, false);
        Assert.False(cancelled.Success);
        Assert.Equal("Scan cancelled.", cancelled.Error);

        // A folder that does not exist fails with an error instead of throwing.
        var missing = await _scanner.ScanAsync(Path.Combine(root, "gone"), true, null, CancellationToken.None, false);
        Assert.False(missing.Success);
        Assert.NotNull(missing.Error);
    }
}
