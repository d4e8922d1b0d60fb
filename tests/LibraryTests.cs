/*
 * Tests ConversionLibrary, which keeps recent output folders, a search-trial counter and a
 * full-text index of converted outputs in files under its data directory. Most checks read the
 * data back through a second instance on the same directory, so they test what was written to disk
 * and not just memory. Paths given to Enqueue become searchable only after Flush.
 */
using System.IO.Compression;
using PmdConverter.Preview;

namespace WorksConverter.Tests;

public class LibraryTests
{
    /// <summary>
    /// Each test gets its own data directory, so recents, trial counts and index entries never
    /// carry over between tests.
    /// </summary>
    private static ConversionLibrary NewLibrary(out string dataDir)
    {
        dataDir = TestEnvironment.NewDir("library-data");
        return new ConversionLibrary(dataDir);
    }

    /// <summary>
    /// Creates any missing parent folders, so the name may contain subfolders such as
    /// sub/letter.html.
    /// </summary>
    private static string Write(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds a summary whose success count equals the number of output paths given.
    /// </summary>
    private static ConversionCompleteSummary Batch(string? outputFolder, params string[] outputs) => new()
    {
        SuccessCount = outputs.Length,
        OutputFolder = outputFolder,
        SuccessfulOutputPaths = outputs
    };

    [Fact]
    public void Recents_are_remembered_most_recent_first_and_removed_and_cleared_across_instances()
    {
        var library = NewLibrary(out var dataDir);
        var a = TestEnvironment.NewDir("lib-a");
        var b = TestEnvironment.NewDir("lib-b");
        library.RememberBatch(Batch(a, Path.Combine(a, "one.docx"), Path.Combine(a, "two.docx")));
        library.RememberBatch(Batch(b, Path.Combine(b, "one.docx")));
        // Remembering a folder again moves it to the front, and the trailing separator does not
        // create a second entry: the recents come back as a then b, with no duplicate.
        library.Remember(a + Path.DirectorySeparatorChar); // opening it again

        var recents = new ConversionLibrary(dataDir).GetRecent(32);
        Assert.Equal(new[] { a, b }, recents.Select(r => r.FolderPath));
        // FileCount comes from the batch that listed two outputs in a.
        Assert.Equal(2, recents[0].FileCount);
        Assert.Equal(Path.GetFileName(a), recents[0].DisplayName);
        // The argument to GetRecent caps how many entries are returned.
        Assert.Single(library.GetRecent(1));

        library.RemoveRecent(b);
        Assert.Equal(new[] { a }, new ConversionLibrary(dataDir).GetRecent(32).Select(r => r.FolderPath));
        library.ClearRecent();
        Assert.Empty(new ConversionLibrary(dataDir).GetRecent(32));
    }

    [Fact]
    public void A_batch_written_next_to_its_sources_is_remembered_as_the_folder_holding_its_outputs()
    {
        var library = NewLibrary(out _);
        var root = TestEnvironment.NewDir("alongside");
        // With no output folder, the folder remembered is root, the deepest folder holding both
        // x/a.docx and y/z/b.docx.
        library.RememberBatch(Batch(null, Path.Combine(root, "x", "a.docx"), Path.Combine(root, "y", "z", "b.docx")));
        // A batch with an output folder but no successful outputs adds nothing, which is why
        // exactly one recent remains.
        library.RememberBatch(Batch(TestEnvironment.NewDir("failed-only")));

        var recent = Assert.Single(library.GetRecent(32));
        Assert.Equal(root, recent.FolderPath);
    }

    [Fact]
    public void Search_trial_counts_each_search_and_refuses_once_used_up_even_in_a_new_instance()
    {
        var library = NewLibrary(out var dataDir);
        var folder = TestEnvironment.NewDir("trial");
        Assert.Equal(new SearchTrialStatus(true, ConversionLibrary.SearchTrialLimit, ConversionLibrary.SearchTrialLimit),
            library.GetSearchTrialStatus());

        // A blank query is a listing and is not counted; a search made with hasPlus is not counted
        // either.
        Assert.False(library.Search(folder, "  ", hasPlus: false).Refused); // listing is free
        Assert.False(library.Search(folder, "works", hasPlus: true).Refused); // Plus is not counted
        // Each counted search lowers Remaining by one, from limit − 1 down to 0.
        for (var i = 1; i <= ConversionLibrary.SearchTrialLimit; i++)
        {
            var result = library.Search(folder, "works", hasPlus: false);
            Assert.False(result.Refused);
            Assert.Equal(ConversionLibrary.SearchTrialLimit - i, result.Trial.Remaining);
        }

        // A new instance reads the used-up count from disk, refuses the next counted search with
        // no hits, yet still allows a Plus search.
        var again = new ConversionLibrary(dataDir);
        var refused = again.Search(folder, "works", hasPlus: false);
        Assert.True(refused.Refused);
        Assert.Empty(refused.Hits);
        Assert.Equal(new SearchTrialStatus(false, 0, ConversionLibrary.SearchTrialLimit), again.GetSearchTrialStatus());
        Assert.False(again.Search(folder, "works", hasPlus: true).Refused);
    }

    [Fact]
    public void A_damaged_trial_file_counts_as_used_up()
    {
        var library = NewLibrary(out var dataDir);
        // Overwriting the trial file with invalid JSON is enough to make the next counted search
        // be refused.
        File.WriteAllText(Path.Combine(dataDir, "library_search_trial.json"), "{not json");
        Assert.True(library.Search(dataDir, "works", hasPlus: false).Refused);
    }

    [Fact]
    public void Flushed_outputs_are_found_by_their_text_or_name_within_the_library_folder()
    {
        var library = NewLibrary(out var dataDir);
        var folder = TestEnvironment.NewDir("index");
        var other = TestEnvironment.NewDir("elsewhere");
        var txt = Write(folder, "notes.txt", "Quarterly budget for the garden club");
        var html = Write(folder, Path.Combine("sub", "letter.html"), "<html><style>.budget{}</style><p>Dear Gardener &amp; friend</p></html>");
        var rtf = Write(folder, "memo.rtf", @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Meeting at the caf\'e9\par budget}");
        var pdf = Write(folder, "budget-report.pdf", "%PDF-1.4 binary gardener");
        var docx = Path.Combine(folder, "minutes.docx");
        // In the docx, "Compost" and "ing rota" sit in separate text runs, so "composting" matches
        // only if the runs are joined before indexing.
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document><w:body><w:p><w:r><w:t>Compost</w:t></w:r><w:r><w:t>ing rota</w:t></w:r></w:p></w:body></w:document>");
        var outside = Write(other, "budget.txt", "budget elsewhere");
        var gone = Write(folder, "gone.txt", "budget");
        // Seven paths are queued, and gone.txt is deleted before the flush runs.
        foreach (var path in new[] { txt, html, rtf, pdf, docx, outside, gone })
            library.Enqueue(path);
        File.Delete(gone);

        // The flush indexes six files and skips the deleted one; a second flush finds nothing left
        // in the queue.
        Assert.Equal(6, library.Flush());
        Assert.Equal(0, library.Flush());

        // Each lookup goes through a fresh instance, is limited to folder, and returns bare file
        // names.
        string[] Find(string query) => new ConversionLibrary(dataDir).Search(folder, query, hasPlus: true).Hits
            .Select(h => Path.GetFileName(h.Path)).ToArray();
        // Matching ignores case, budget.txt in the other folder is left out, and the .budget style
        // rule does not make letter.html match; hits are expected in name order.
        Assert.Equal(new[] { "budget-report.pdf", "memo.rtf", "notes.txt" }, Find("BUDGET"));
        Assert.Equal(new[] { "minutes.docx" }, Find("composting"));
        Assert.Equal(new[] { "letter.html" }, Find("gardener friend"));
        // Every word has to occur in the same file, and the font name in the RTF font table is not
        // indexed, so this query finds nothing.
        Assert.Empty(Find("garden arial"));
        // The RTF escape \'e9 is decoded to é, so "café" finds memo.rtf.
        Assert.Equal(new[] { "memo.rtf" }, Find("café"));
        // An empty query lists all five indexed files under folder, including sub/letter.html.
        Assert.Equal(5, Find("").Length);
        Assert.Equal("Quarterly budget for the garden club",
            library.Search(folder, "quarterly", hasPlus: true).Hits.Single().Snippet);

        // Queuing a changed file again replaces its indexed text, so the old word no longer
        // matches.
        File.WriteAllText(txt, "rewritten");
        library.Enqueue(txt);
        library.Flush();
        Assert.Empty(Find("quarterly"));
    }
}
