/*
 * Checks that a FolderWatcher started on a fresh directory passes Works files to its callback and
 * ignores other files. It also checks that a file is reported once and only after its writer has
 * closed it. The callback runs off the test thread, so both tests collect paths in a concurrent
 * queue. They poll with WaitFor instead of asserting after one fixed delay.
 */
using System.Collections.Concurrent;
using WpdConverter.Core.Conversion;

namespace WorksConverter.Tests;

public class FolderWatcherTests
{
    /// <summary>
    /// Checks the condition every 100 ms for seconds × 10 tries (100 tries for the default 10
    /// seconds), then once more after the last delay, so a condition that turns true during that
    /// delay still passes.
    /// </summary>
    private static async Task<bool> WaitFor(Func<bool> condition, int seconds = 10)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            if (condition()) return true;
            await Task.Delay(100);
        }
        return condition();
    }

    [Fact]
    public async Task NewWorksFileIsReportedOnceAndOtherFilesNever()
    {
        var dir = TestEnvironment.NewDir("watch");
        var reported = new ConcurrentQueue<string>();
        using var watcher = new FolderWatcher(ConverterProduct.Works, dir, includeSubfolders: false,
            batch => { foreach (var p in batch) reported.Enqueue(p); });
        watcher.Start();

        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a Works file");
        var wps = WorksSamples.WriteWps(Path.Combine(dir, "letter.wps"));

        Assert.True(await WaitFor(() => !reported.IsEmpty));
        File.AppendAllText(wps, " "); // a later change must not report it again
        // The two-second wait gives a second report time to arrive, so the exact-array assert
        // below proves the path was reported exactly once.
        await Task.Delay(2000);

        Assert.Equal(new[] { wps }, reported.ToArray());
    }

    [Fact]
    public async Task FileStillBeingWrittenIsReportedOnlyAfterItIsClosed()
    {
        var dir = TestEnvironment.NewDir("watch-open");
        var reported = new ConcurrentQueue<string>();
        using var watcher = new FolderWatcher(ConverterProduct.Works, dir, includeSubfolders: true,
            batch => { foreach (var p in batch) reported.Enqueue(p); });
        watcher.Start();

        var sub = Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName;
        await Task.Delay(300); // let the watcher see the new subfolder
        var path = Path.Combine(sub, "sheet.wks");
        // FileShare.Read lets the watcher open the file for reading while this write handle is
        // still held; nothing may be reported during the two seconds the handle stays open.
        using (var writer = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
            writer.Write(new byte[] { 0, 0, 2, 0, 4, 4 });
            writer.Flush();
            await Task.Delay(2000);
            Assert.Empty(reported);
        }

        // The path appears only after the using block has disposed the stream, which shows the
        // watcher waited for the file to be closed.
        Assert.True(await WaitFor(() => reported.Contains(path)));
    }
}
