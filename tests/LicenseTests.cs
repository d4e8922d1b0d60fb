/*
 * Tests LicenseManager's trial count, its JSON state file, and activation against a local test
 * server, plus the rule that decides how many files each conversion pass charges to the trial.
 * Reopened LicenseManager instances check what was saved to disk. The class is part of the
 * ServicesCollection and derives from FreshUserData.
 */
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Services;

namespace WorksConverter.Tests;

[Collection(ServicesCollection.Name)]
public sealed class LicenseTests : FreshUserData
{
    [Fact]
    public void Trial_RunsOut_AndStaysOut()
    {
        var licence = new LicenseManager(ConverterProduct.Works);
        Assert.Equal(LicenseState.Trial, licence.GetStatus().State);
        Assert.Equal(licence.TrialFileLimit, licence.GetStatus().TrialFilesRemaining);

        licence.RecordConversions(licence.TrialFileLimit - 1);
        // A negative count is ignored: after limit − 1 and then −5, one file still remains.
        licence.RecordConversions(-5);
        Assert.Equal(LicenseState.Trial, licence.GetStatus().State);
        Assert.Equal(1, licence.GetStatus().TrialFilesRemaining);

        // Recording 3 with only 1 left goes past the limit; a reopened instance reports Expired
        // with 0 remaining, not a negative number.
        licence.RecordConversions(3);
        var reopened = new LicenseManager(ConverterProduct.Works);
        Assert.Equal(LicenseState.Expired, reopened.GetStatus().State);
        Assert.Equal(0, reopened.GetStatus().TrialFilesRemaining);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"FilesUsed\":-100,\"ActivatedKey\":null}")]
    public void DamagedTrialRecord_CountsAsUsedUp(string content)
    {
        var licence = new LicenseManager(ConverterProduct.Works);
        licence.RecordConversions(1);
        // Recording one conversion creates the state file; the test finds it as the only JSON file
        // and overwrites it with unreadable or negative-count content.
        var stateFile = Assert.Single(Directory.GetFiles(ConverterProduct.Works.DataDirectory, "*.json"));
        File.WriteAllText(stateFile, content);

        // Either kind of damaged content makes a new instance report Expired.
        Assert.Equal(LicenseState.Expired, new LicenseManager(ConverterProduct.Works).GetStatus().State);
    }

    [Fact]
    public async Task Conversions_RecordedByAnotherInstanceMeanwhile_AreNotLost()
    {
        var licence = new LicenseManager(ConverterProduct.Works);
        licence.RecordConversions(1);
        var stateFile = Path.Combine(ConverterProduct.Works.DataDirectory, "license.json");
        Task recording;
        // Another instance of the app is recording 3 conversions while this one records 2.
        using (new FileStream(stateFile + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // While the test holds the .lock file exclusively, this recording blocks; meanwhile
            // the test changes FilesUsed from 1 to 4, as the other instance would.
            recording = Task.Run(() => licence.RecordConversions(2));
            await Task.Delay(300);
            File.WriteAllText(stateFile, File.ReadAllText(stateFile).Replace("\"FilesUsed\":1,", "\"FilesUsed\":4,"));
        }
        await recording;

        // Once the lock is released, the recording adds its 2 to the stored 4, so 6 files are used
        // in all, not 1 + 2 = 3.
        Assert.Equal(licence.TrialFileLimit - 6, licence.GetStatus().TrialFilesRemaining);
    }

    [Fact]
    public async Task Activation_IsGrantedOnlyByAPositiveServerAnswer()
    {
        var licence = new LicenseManager(ConverterProduct.Works);
        using var server = new LocalServer();
        // BaseUrl is static, so every activation in this test goes to the local server.
        ServiceEndpoints.BaseUrl = server.Url;

        server.Reply = _ => (403, "{\"activated\":false,\"message\":\"Unknown key.\"}");
        var refused = await licence.ActivateAsync("ABCD-1234");
        Assert.False(refused.Success);
        Assert.Equal("Unknown key.", refused.Message);
        // The server receives the request path followed by the JSON body containing the key.
        Assert.Equal("license/activate {\"key\":\"ABCD-1234\"}", server.Received.Single());

        server.Reply = _ => (200, "{\"activated\":false}");
        // A 200 reply without activated:true is also refused, and the state stays Trial.
        Assert.False((await licence.ActivateAsync("ABCD-1234")).Success);
        Assert.Equal(LicenseState.Trial, licence.GetStatus().State);

        server.Reply = _ => (200, "{\"activated\":true,\"message\":\"Thanks.\"}");
        Assert.True((await licence.ActivateAsync("ABCD-1234")).Success);
        // The activation is saved and seen by a new instance, and HasPlus stays false because the
        // reply has no plus flag.
        Assert.Equal(LicenseState.Activated, new LicenseManager(ConverterProduct.Works).GetStatus().State);
        Assert.False(licence.GetStatus().HasPlus);

        // Plus comes only with a key the server says includes it, and stays with that key.
        server.Reply = _ => (200, "{\"activated\":true,\"plus\":true}");
        Assert.True((await licence.ActivateAsync("PLUS-1234")).Success);
        Assert.True(new LicenseManager(ConverterProduct.Works).GetStatus().HasPlus);
    }

    [Fact]
    public async Task Activation_WithTheServerUnreachable_IsRefusedWithAReason()
    {
        // Nothing listens at DeadUrl, so the activation request cannot connect.
        ServiceEndpoints.BaseUrl = LocalServer.DeadUrl();
        var licence = new LicenseManager(ConverterProduct.Works);

        var result = await licence.ActivateAsync("ABCD-1234");

        Assert.False(result.Success);
        Assert.Contains("Could not reach the licence server", result.Message);
        Assert.Equal(LicenseState.Trial, licence.GetStatus().State);
    }

    [Fact]
    public void TrialPasses_ChargeEachFileOnce()
    {
        // Three files converted to three formats: charged on the first pass only.
        Assert.Equal(new[] { 3, 0, 0 }, new[] { (true, true, 3), (true, false, 3), (true, false, 3) }
            .Select(p => TrialPassAccounting.FilesToRecord(p.Item1, p.Item2, p.Item3)));
        // The first format skipped every file: the pass that converts them is charged.
        Assert.Equal(new[] { 0, 2, 1 }, new[] { (true, true, 0), (true, false, 2), (true, false, 3) }
            .Select(p => TrialPassAccounting.FilesToRecord(p.Item1, p.Item2, p.Item3)));
        // Nothing is charged when the first argument is false, whatever the file count.
        Assert.Equal(0, TrialPassAccounting.FilesToRecord(false, true, 5));
        // A single first pass with both flags true charges every converted file.
        Assert.Equal(4, TrialPassAccounting.FilesToRecord(true, true, 4));
    }

    [Fact]
    public async Task TrialPasses_OfRunsAtTheSameTime_AreChargedApart()
    {
        // The main window and the watch folder each run two passes, interleaved.
        var bothFirstPassesDone = new TaskCompletionSource();
        async Task<int> Run(int converted)
        {
            // Each run charges its first pass and then waits until both runs have made their first
            // pass before making its second.
            var charged = TrialPassAccounting.FilesToRecord(true, true, converted);
            await bothFirstPassesDone.Task;
            return charged + TrialPassAccounting.FilesToRecord(true, false, converted);
        }
        var main = Run(5);
        var watch = Run(1);
        bothFirstPassesDone.SetResult();
        // Each second pass is measured against its own run's count, so nothing more is charged;
        // had the runs shared one count, main's second pass would have been charged 4 against
        // watch's 1.
        Assert.Equal((5, 1), (await main, await watch));
    }
}
