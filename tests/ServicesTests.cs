/*
 * Covers the services client, the local stores and image preview, using a real local HTTP server
 * and a per-test data folder. FreshUserData points XDG_DATA_HOME at a new folder before each test
 * and afterwards restores it and ServiceEndpoints.BaseUrl. The collection keeps those tests from
 * running in parallel, since both settings are process-wide. LocalServer listens on a random
 * localhost port, answers with whatever its Reply delegate returns at the moment of each request,
 * and records what it received for assertions.
 */
using System.Net;
using System.Text;
using SkiaSharp;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Preview;
using WpdConverter.Core.Services;

namespace WorksConverter.Tests;

/// <summary>Tests that move the per-user data folder or the services address run alone, one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ServicesCollection
{
    public const string Name = "Per-user data and services address";
}

/// <summary>Gives each test of a class a new user's data folder and restores the services address.</summary>
public abstract class FreshUserData : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the values captured here are the ones
    /// in place before this test changed them.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _baseUrl = ServiceEndpoints.BaseUrl;

    protected FreshUserData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestEnvironment.NewDir("user"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        ServiceEndpoints.BaseUrl = _baseUrl;
    }
}

/// <summary>A local HTTP server on a free port that answers with <see cref="Reply"/> and records each request.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener;
    public Func<HttpListenerRequest, (int Status, string Body)> Reply = _ => (404, "");
    public List<string> Received { get; } = new();
    public string Url { get; }

    public LocalServer()
    {
        // Ports are tried at random between 20000 and 59999 until Start succeeds. A port already
        // taken throws HttpListenerException, and that listener is closed before the next try.
        while (true)
        {
            Url = $"http://localhost:{Random.Shared.Next(20000, 60000)}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url);
            try { _listener.Start(); break; }
            catch (HttpListenerException) { _listener.Close(); }
        }
        // The serving loop runs in the background; the constructor returns once the listener has
        // started.
        _ = Task.Run(ServeAsync);
    }

    /// <summary>An address where nothing listens.</summary>
    public static string DeadUrl()
    {
        // The server is started and then closed on return, so the port was free a moment ago and
        // nothing serves it now.
        using var server = new LocalServer();
        return server.Url;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // After Dispose closes the listener, GetContextAsync throws and the loop ends.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // The record is the path and query without the leading slash, a space, then the body.
            // The lock guards the list, which the test reads from its own thread.
            using (var reader = new StreamReader(context.Request.InputStream))
                lock (Received) Received.Add(context.Request.Url!.PathAndQuery.TrimStart('/') + " " + reader.ReadToEnd());
            // Reply is read per request, so a test can swap it between calls.
            var (status, body) = Reply(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

[Collection(ServicesCollection.Name)]
public sealed class ServicesTests : FreshUserData
{
    [Fact]
    public async Task UpdateCheck_ReportsOnlyANewerVersion()
    {
        using var server = new LocalServer();
        ServiceEndpoints.BaseUrl = server.Url.TrimEnd('/');
        var latest = "99.1.0";
        // The lambda reads latest when each request arrives, so changing latest below changes the
        // next reply.
        server.Reply = _ => (200, $"{{\"latestVersion\":\"{latest}\",\"downloadUrl\":\"https://example.invalid/get\"}}");

        var found = await UpdateChecker.CheckForUpdateAsync();
        Assert.True(found.IsUpdateAvailable);
        Assert.Equal("99.1.0", found.LatestVersion);
        Assert.Equal("https://example.invalid/get", found.DownloadUrl);
        Assert.StartsWith("update?current=", server.Received[0]);

        // An equal version and an older one must both report no update.
        latest = found.CurrentVersion;
        Assert.False((await UpdateChecker.CheckForUpdateAsync()).IsUpdateAvailable);
        latest = "0.9";
        Assert.False((await UpdateChecker.CheckForUpdateAsync()).IsUpdateAvailable);
    }

    [Fact]
    public async Task UpdateCheck_Failing_MeansNoUpdate()
    {
        using var server = new LocalServer();
        ServiceEndpoints.BaseUrl = server.Url;
        server.Reply = _ => (200, "<html>not a feed</html>");
        Assert.False((await UpdateChecker.CheckForUpdateAsync()).IsUpdateAvailable);

        // A valid-looking body with status 500 is still treated as failure.
        server.Reply = _ => (500, "{\"latestVersion\":\"99.0.0\"}");
        Assert.False((await UpdateChecker.CheckForUpdateAsync()).IsUpdateAvailable);

        // Nothing listens here, yet CurrentVersion is still filled in.
        ServiceEndpoints.BaseUrl = LocalServer.DeadUrl();
        var result = await UpdateChecker.CheckForUpdateAsync();
        Assert.False(result.IsUpdateAvailable);
        Assert.False(string.IsNullOrEmpty(result.CurrentVersion));
    }

    [Fact]
    public async Task Feedback_ReachesTheIntake_AndReportsFailure()
    {
        using var server = new LocalServer();
        ServiceEndpoints.BaseUrl = server.Url;
        server.Reply = _ => (200, "{\"received\":true}");

        // The first argument becomes the request path, and the message and rating are sent as JSON
        // fields.
        Assert.True(await ServicesClient.SendFeedbackAsync("review", "Works well", 5, "a@example.invalid"));
        var sent = server.Received.Single();
        Assert.StartsWith("review ", sent);
        Assert.Contains("\"message\":\"Works well\"", sent);
        Assert.Contains("\"rating\":5", sent);

        server.Reply = _ => (500, "");
        Assert.False(await ServicesClient.SendFeedbackAsync("feedback", "Hello"));
        ServiceEndpoints.BaseUrl = LocalServer.DeadUrl();
        Assert.False(await ServicesClient.SendFeedbackAsync("feedback", "Hello"));
    }

    [Fact]
    public void Preset_IsSavedReadBackReplacedAndDeleted()
    {
        var product = ConverterProduct.Works;
        PresetManager.Save(new ConversionPreset
        {
            Name = "Office",
            Formats = new() { "Pdf", "Docx" },
            OutputMode = "MirrorStructure",
            OutputDirectory = "/out",
            KeepFolderStructure = true,
            ConflictResolution = "Skip",
            FilenamePattern = "{basename}_{date}",
            PreserveMetadata = true,
        }, product);
        PresetManager.Save(new ConversionPreset { Name = "Other" }, product);

        // Lookup ignores case: "office" finds the preset saved as "Office", and MetadataOnly,
        // never set, reads back false.
        var read = PresetManager.GetByName("office", product)!;
        Assert.Equal(new[] { "Pdf", "Docx" }, read.Formats);
        Assert.Equal(("MirrorStructure", "/out", true, "Skip", "{basename}_{date}", true, false),
            (read.OutputMode, read.OutputDirectory, read.KeepFolderStructure, read.ConflictResolution,
             read.FilenamePattern, read.PreserveMetadata, read.MetadataOnly));

        // Saving under a name that differs only in case replaces the old preset, with its settings
        // and spelling, rather than adding a third.
        PresetManager.Save(new ConversionPreset { Name = "OFFICE", Formats = new() { "Auto" } }, product);
        Assert.Equal(new[] { "OFFICE", "Other" }, PresetManager.GetAll(product).Select(p => p.Name));
        Assert.Equal(new[] { "Auto" }, PresetManager.GetByName("Office", product)!.Formats);

        PresetManager.Delete("office", product);
        Assert.Null(PresetManager.GetByName("Office", product));
        Assert.Equal("Other", Assert.Single(PresetManager.GetAll(product)).Name);
    }

    [Fact]
    public async Task Session_IsSavedWithItsLogSnapshot_NewestFirst()
    {
        var product = ConverterProduct.Works;
        var log = Path.Combine(TestEnvironment.NewDir("log"), "conversion.log");
        File.WriteAllText(log, "run one\n");

        // Each snapshot is a separate copy inside the product's data folder, so the two paths
        // differ and text appended afterwards does not reach them. A missing log gives null.
        var snapshot = ConversionHistory.SnapshotLogFile(log, product)!;
        var second = ConversionHistory.SnapshotLogFile(log, product)!;
        File.AppendAllText(log, "run two\n");
        Assert.NotEqual(snapshot, second);
        Assert.StartsWith(product.DataDirectory, snapshot);
        Assert.Equal("run one\n", File.ReadAllText(snapshot));
        Assert.Null(ConversionHistory.SnapshotLogFile(log + ".missing", product));

        await ConversionHistory.SaveSessionAsync(new ConversionSession
        {
            Date = new DateTime(2024, 5, 2, 10, 0, 0),
            Formats = new() { "PDF", "Word" },
            TotalFiles = 4, SuccessCount = 2, FailedCount = 1, SkippedCount = 1,
            ElapsedSeconds = 12.5, TotalInputBytes = 1000, TotalOutputBytes = 5_000_000_000,
            LogFilePath = snapshot,
        }, product);
        // This session is saved after the 2024 one yet listed second: sessions are ordered by
        // Date, newest first, not by save order.
        await ConversionHistory.SaveSessionAsync(new ConversionSession { Date = new DateTime(2023, 1, 1) }, product);

        var sessions = ConversionHistory.GetSessions(product);
        Assert.Equal(2, sessions.Count);
        var newest = sessions[0];
        Assert.Equal(new DateTime(2024, 5, 2, 10, 0, 0), newest.Date);
        Assert.Equal(new[] { "PDF", "Word" }, newest.Formats);
        // 5_000_000_000 is beyond the int range, so output bytes must round-trip as a 64-bit
        // value.
        Assert.Equal((4, 2, 1, 1, 12.5, 1000L, 5_000_000_000L), (newest.TotalFiles, newest.SuccessCount,
            newest.FailedCount, newest.SkippedCount, newest.ElapsedSeconds, newest.TotalInputBytes, newest.TotalOutputBytes));
        Assert.Equal("run one\n", File.ReadAllText(newest.LogFilePath!));
    }

    [Fact]
    public void LifetimeTotal_AddsUp()
    {
        var product = ConverterProduct.Works;
        // The total starts at zero only because FreshUserData gave this test an empty data folder;
        // adding 0 leaves the total unchanged.
        Assert.Equal(0, ConversionLifetimeStats.GetSuccessfulFormatJobs(product));
        ConversionLifetimeStats.AddSuccessfulFormatJobs(product, 3);
        ConversionLifetimeStats.AddSuccessfulFormatJobs(product, 0);
        ConversionLifetimeStats.AddSuccessfulFormatJobs(product, 4);
        Assert.Equal(7, ConversionLifetimeStats.GetSuccessfulFormatJobs(product));
    }
}

public sealed class ImagePreviewTests
{
    private static string WriteJpegWithExif(string path, int width, int height, string dateTimeOriginal)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.CornflowerBlue);
        var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();

        // TIFF (little-endian): IFD0 points to the Exif IFD, which holds DateTimeOriginal (0x9003).
        var tiff = new List<byte> { (byte)'I', (byte)'I', 0x2A, 0, 8, 0, 0, 0 };
        void U16(int v) => tiff.AddRange(BitConverter.GetBytes((ushort)v));
        void U32(int v) => tiff.AddRange(BitConverter.GetBytes(v));
        // IFD0 at offset 8 holds one entry, tag 0x8769 of type 4 (LONG), count 1, pointing to
        // offset 26. That offset is 8 + 2 + 12 + 4 = 26, the end of IFD0 including its zero
        // next-IFD link.
        U16(1); U16(0x8769); U16(4); U32(1); U32(26); U32(0);
        // The Exif IFD at 26 ends at 26 + 18 = 44, where the string follows. Its type 2 (ASCII)
        // count of 20 fits a 19-character date plus NUL, so callers must pass a date of that
        // length.
        U16(1); U16(0x9003); U16(2); U32(20); U32(44); U32(0);
        tiff.AddRange(Encoding.ASCII.GetBytes(dateTimeOriginal + "\0"));
        var app1 = Encoding.ASCII.GetBytes("Exif\0\0").Concat(tiff).ToArray();
        // The APP1 length is big-endian and counts its own two bytes, hence the + 2.
        var segment = new byte[] { 0xFF, 0xE1, (byte)((app1.Length + 2) >> 8), (byte)(app1.Length + 2) }.Concat(app1);

        // The segment goes right after the JPEG's first two bytes, the start-of-image marker.
        File.WriteAllBytes(path, jpeg.Take(2).Concat(segment).Concat(jpeg.Skip(2)).ToArray());
        return path;
    }

    [Fact]
    public async Task Preview_FitsTheBox_AndReadsTheExif()
    {
        var path = WriteJpegWithExif(Path.Combine(TestEnvironment.NewDir("preview"), "photo.JPG"), 400, 200, "2021:07:04 10:30:00");
        var service = new ImagePreviewService();
        Assert.True(ImagePreviewService.IsPreviewable(path));

        // With a limit of 100 the 400x200 image comes back as 100x50, keeping its 2:1 ratio; with
        // 900 it stays 400x200 and is not enlarged.
        using (var small = SKBitmap.Decode(await service.GeneratePreviewAsync(path, 100)))
            Assert.Equal((100, 50), (small.Width, small.Height));
        using (var whole = SKBitmap.Decode(await service.GeneratePreviewAsync(path, 900)))
            Assert.Equal((400, 200), (whole.Width, whole.Height));

        var basic = await service.GetBasicMetadataAsync(path);
        // DateTaken turns the Exif date colons into dashes, while GetFullExifAsync below keeps the
        // raw text.
        Assert.Equal(("photo.JPG", 400, 200, "2021-07-04 10:30:00"), (basic.FileName, basic.Width, basic.Height, basic.DateTaken));
        Assert.Equal(new FileInfo(path).Length, basic.FileSize);

        var exif = await service.GetFullExifAsync(path);
        Assert.Equal("2021:07:04 10:30:00", exif["Date/Time Original"]);
    }

    [Fact]
    public async Task Preview_OfImagesWithoutExifOrUnreadable()
    {
        var dir = TestEnvironment.NewDir("preview");
        var png = Path.Combine(dir, "plain.png");
        using (var bitmap = new SKBitmap(30, 60))
            File.WriteAllBytes(png, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        var broken = Path.Combine(dir, "broken.jpg");
        File.WriteAllText(broken, "not an image");
        var service = new ImagePreviewService();

        // An image without Exif, or a file that cannot be decoded, gives null, empty collections
        // or an empty preview rather than an exception.
        Assert.Null((await service.GetBasicMetadataAsync(png)).DateTaken);
        Assert.Empty(await service.GetFullExifAsync(png));
        Assert.Empty(await service.GeneratePreviewAsync(broken, 100));
        Assert.Empty(await service.GetFullExifAsync(broken));
        Assert.False(ImagePreviewService.IsPreviewable(WorksSamples.WriteWps(Path.Combine(dir, "letter.wps"))));
    }
}
